/*
 * Removes log data and resigned users for each active mandator. Initialize builds the mandator
 * list, and Run makes two separate passes over it: first login and action log deletion for every
 * mandator, then resigned-user deletion for every mandator. Each call sits in its own per-mandator
 * try block, so a failure in either pass is logged and does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using log4net;
using Veldabex.BizObjects;
using Veldabex.BizObjects.ResignedUsers;
using Veldabex.DataAccess;

namespace Veldabex.Jobs.JobsLib
{
    public class DeleteUsersAndLogDataJob : VeldabexJob, IDisposable
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private List<Mandator> _mandators;

        #region Public Interface

        /// <summary>
        /// The body is empty; no field of the class is released here.
        /// </summary>
        public void Dispose()
        {
        }

        protected override void Initialize(int processId, string connectionString)
        {            
            _mandators = BOMandator.GetActiveMandators().AsEnumerable().Select(row => BOMandator.GetMandator(DbUtil.GetColumnValue(row, BOMandator.Columns.Id, Guid.Empty))).ToList();
        }
        
        #endregion

        #region Worker methods

        protected override void Run()
        {
            log.Info("Start DeleteUsersAndLogDataJob.");
            // With no mandator list, both passes are skipped and only the start and finish lines
            // are logged.
            if (_mandators != null)
            {
                foreach (var mandator in _mandators)
                {
                    try
                    {
                        // Login and action log deletion share one try block, so if the login
                        // deletion throws, the action log deletion for that mandator is skipped as
                        // well.
                        BOLogDataMaintenance.DeleteLoginData(mandator);
                        BOLogDataMaintenance.DeleteActionLogData(mandator);
                    }
                    catch (Exception objException)
                    {
                        log.Error(string.Format("Caught exception while running DeleteLogDataJob -> deleting the login LOG entries for Mandator '{0}'.", mandator.Name), objException);
                    }
                }

                foreach (var mandator in _mandators)
                {
                    try
                    {
                        BOResignedUsersMaintenance.DeleteResignedUsers(mandator);
                    }
                    catch (Exception objException)
                    {
                        // This log line does not name the mandator, unlike the one in the first
                        // pass.
                        log.Error("Caught exception while running DeleteResignedUsersJob.", objException);
                    }
                }

            }
            log.Info("Finished DeleteUsersAndLogDataJob.");
        }
        #endregion
    }
}
