/*
 * Cleans up user status history for every active mandator. Initialize builds the mandator list
 * once, and Run calls the pre-delete step and then the physical delete for each mandator in turn.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using log4net;
using Veldabex.BizObjects;
using Veldabex.DataAccess;

namespace Veldabex.Jobs.JobsLib
{
    public class DeleteUserStatusHistoryJob : VeldabexJob
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private List<Mandator> _mandators;

        protected override void Initialize(int processId, string connectionString)
        {            
            _mandators = BOMandator.GetActiveMandators().AsEnumerable().Select(row => BOMandator.GetMandator(DbUtil.GetColumnValue(row, BOMandator.Columns.Id, Guid.Empty))).ToList();
        }
        
        protected override void Run()
        {
            log.Info("Start DeleteUserStatusHistoryJob.");

            foreach (var mandator in _mandators)
            {
                try
                {
                    // The pre-delete step runs first; if it throws, the physical delete is not
                    // reached for that mandator.
                    BOStatusMaintenance.PreDeleteStatuses(mandator);
                    BOStatusMaintenance.PhysicallyDeleteStatuses(mandator);                 
                }
                catch (Exception objException)
                {
                    // Errors are caught per mandator, so the remaining mandators are still
                    // processed. The log line does not name the failing mandator.
                    log.Error("Caught exception while running DeleteUserStatusHistoryJob.", objException);
                }
            };
           
            log.Info("Finished DeleteUserStatusHistoryJob.");
        }
    }
}
