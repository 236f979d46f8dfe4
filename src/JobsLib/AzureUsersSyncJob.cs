/*
 * Runs an Azure user sync for each active mandator that has an app id configured. Initialize loads
 * the mandator list once, and Run walks it in order. For each mandator, Run reads the
 * AzureSyncAppId setting and passes the mandator id and app id to AzureManager.SyncUsers.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Veldabex.BizObjects;
using Veldabex.BizObjects.MsTeams.SyncUsers;
using Veldabex.DataAccess;

namespace Veldabex.Jobs.JobsLib
{
    public class AzureUsersSyncJob : VeldabexJob
    {
        private List<Mandator> _mandators;
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected override void Initialize(int processId, string connectionString)
        {
            // Each active mandator row becomes a full Mandator through its id column, and
            // Guid.Empty is passed when the column yields no value. Run iterates this list outside
            // any try block, so Initialize must fill it first.
            _mandators = BOMandator.GetActiveMandators().AsEnumerable().Select(row => BOMandator.GetMandator(DbUtil.GetColumnValue(row, BOMandator.Columns.Id, Guid.Empty))).ToList();
        }

        protected override void Run()
        {
            log.Info("Start AzureUsersSyncJob.");

            foreach (var mandator in _mandators)
            {
                try
                {
                    var appId = BOConfiguration.Instance.GetConfiguration("AzureSyncAppId", mandator.Id);
                    // A mandator whose app id is null or empty is skipped without a log line.
                    if (string.IsNullOrEmpty(appId))
                    {
                        continue;
                    }

                    AzureManager.SyncUsers(mandator.Id, appId);
                }
                catch (Exception objException)
                {
                    // Errors are caught per mandator, so a failing sync is logged and the loop
                    // moves on to the next one.
                    log.Error("Caught exception while running AzureUsersSyncJob.", objException);
                }
            }

            log.Info("Finished AzureUsersSyncJob.");
        }
    }
}
