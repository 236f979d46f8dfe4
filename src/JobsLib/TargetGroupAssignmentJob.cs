/*
 * Applies the target-group assignment rules for each mandator, then runs the
 * sp_SystemIndexMaintenance stored procedure once after all mandators.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using log4net;
using WELRODOR.Utils.Extensions;
using Veldabex.BizObjects;
using Veldabex.DataAccess;

namespace Veldabex.Jobs.JobsLib
{
    public class TargetGroupAssignmentJob : VeldabexJob, IDisposable
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Dispose()
        {
        }

        protected override void Run()
        {
            foreach (Mandator mandator in Mandators)
            {
                // One mandator's failure is logged and does not stop the other mandators or the
                // index maintenance that follows.
                try
                {
                    BOTargetGroup.ExecuteJobTargetGroupAssignmentRules(mandator.Id);
                }
                catch (Exception exc)
                {
                    log.Error($"Caught exception while running TargetGroupAssignmentJob -> processing Mandator '{mandator.Name}'.", exc);
                }
            }

            this.ExecuteSystemIndexMaintenance();
        }

        private void ExecuteSystemIndexMaintenance()
        {
            // Errors from the procedure are only logged, and CloseConnection runs in the finally
            // block whether or not the call throws.
            DbAccess da = new DbAccess();
            try
            {
                da.ExecuteNullableResult("sp_SystemIndexMaintenance", new List<System.Data.SqlClient.SqlParameter>());
            }
            catch (Exception exc)
            {
                log.Error($"Error in sp_SystemIndexMaintenance: {exc.Message}");
            }
            finally
            {
                da.CloseConnection();
            }

        }
    }
}
