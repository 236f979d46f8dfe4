/*
 * Runs recertification upkeep through ModuleItemExpirationService. It does three instance-wide
 * updates, then recertification and requalification for each eligible mandator against one due
 * date, then a quota recalculation, and finally logs the total time. Each instance-wide step and
 * the quota step has its own try, so a failure is logged and the later steps still run. The
 * per-mandator calls have no try here, so their exceptions leave Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Veldabex.BizObjects;
using Veldabex.DataAccess;
using Veldabex.Jobs.Services;
using WELRODOR.Utils;

namespace Veldabex.Jobs.JobsLib
{
    public class ModuleItemExpirationJob : VeldabexJob
    {
        #region Internal Members

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string _mandatorName;

        #endregion

        #region Protected Properties

        /// <summary>
        /// Null when the job has no mandator parameter. It is passed to the three instance-wide
        /// steps.
        /// </summary>
        protected Guid? ParameterMandatorId
        {
            get
            {
                if (ParameterMandator != null)
                {
                    return ParameterMandator.Id;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Built once and cached. With no parameter mandator, it is built from an empty name.
        /// </summary>
        protected string MandatorName
        {
            get
            {
                if (_mandatorName == null)
                {
                    _mandatorName = MandatorNameService.CreateLogName(ParameterMandator == null ? string.Empty : ParameterMandator.Name);
                }
                return _mandatorName;
            }
        }

        #endregion

        #region Protected methods        
        
        protected override void Run()
        {
            StopWatch sw = new StopWatch();
            // Uses the job's RunTime when set, otherwise the database clock. The same value is
            // used for every mandator below.
            DateTime dueDate = RunTime?.DateTime ?? Database.GetDatabaseTime();
            
            //update user item assignment for complete instance; it is not related with mandators
            try
            {
                ModuleItemExpirationService.UpdateUserItemAssignment(log, MandatorName, ParameterMandatorId);
            }
            catch(Exception e)
            {
                log.Error("ModuleItemExpirationJob.UpdateUserItemAssignment (continue job) -> while updating new user-item assignments for the whole instance.", e);
            }
            
            try
            {
                ModuleItemExpirationService.UpdateUserItemCertificationPeriod(log, MandatorName, ParameterMandatorId);
            }
            catch(Exception e)
            {
                log.Error("ModuleItemExpirationJob.UpdateUserItemCertificationPeriod (continue job) -> while updating user-item certification period for the whole instance.", e);
            }

            try
            {
                ModuleItemExpirationService.ItemRecertificationNotification(log, MandatorName, ParameterMandatorId);
            }
            catch(Exception e)
            {
                log.Error("ModuleItemExpirationJob.ItemRecertificationNotification (continue job) -> detecting items to notify the users having new recertification items assigned.", e);
            }

            // Shared across all mandators, so failed user ids from every mandator are collected
            // and logged together after the loop.
            List<String> failedUserIdRecertification = new List<string>();
            List<String> failedUserIdRequalification = new List<string>();            
            foreach (var mandator in Mandators)
            {
                // Deleted mandators and those with recertification disabled are only logged; both
                // service calls are skipped for them.
                if (mandator.IsDeleted)
                {
                    log.InfoFormat(@"Mandator {0} is marked as deleted -> ignoring users of this mandator for recertification", mandator.Name);
                }
                else if (!mandator.VeldabexSettings.Features.Recertification.Enabled())
                {
                    log.InfoFormat(@"Mandator {0} recertification feature is disabled -> ignoring users of this mandator for recertification", mandator.Name);
                }
                else
                {
                    ModuleItemExpirationService.UserItemReCertification(log, mandator.Name, mandator.Id, failedUserIdRecertification,
                                                                        dueDate);
                    ModuleItemExpirationService.UserItemReQualification(log, mandator.Name, mandator.Id, failedUserIdRequalification, dueDate);
                }                
            }

            // If either list has entries, both lines are written, so one of them may list no
            // users.
            if(failedUserIdRecertification.Count > 0 || failedUserIdRequalification.Count > 0) 
            {
                log.ErrorFormat("Recertification failed for users: {0}", string.Join(", ", failedUserIdRecertification.ToArray()));
                log.ErrorFormat("Requalification failed for users: {0}", string.Join(", ", failedUserIdRequalification.ToArray()));
            }

            try
            {
                ModuleItemExpirationService.UpdateQuotaCalculation(log);
            }
            catch(Exception e)
            {
                log.Error("ModuleItemExpirationJob.UpdateQuota (continue job) -> while updating new user-item assignments for the whole instance.", e);
            }
            
            // Measures from the creation of sw at the start of Run, so the time covers all steps
            // above.
            sw.EndTick(log, @"Full ModuleItemExpirationJob took: ");
        }

        #endregion

    }
}
