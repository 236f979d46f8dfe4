/*
 * For each active mandator that has exchangers, collects per qualification the code keys of active
 * TPM exchangers and runs the matching exchangers in a fixed order. GetJobMandators filters the
 * mandators, and GetMandatorQualificationsExchangers builds a map from qualification id to code
 * keys. Run walks that map and calls ExecuteWebService for each recognised key. ExecuteWebService
 * creates the exchanger through ExchangeFactory, applies the simulate flag from the job
 * parameters, runs it as the mandator's script user and resets its running state afterwards.
 * Errors from one exchanger or qualification are logged and the run moves on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Veldabex.BizObjects;
using BrivovikLib;
using System.Data;
using System.Configuration;
using Veldabex.Jobs.Services;
using Veldabex.BizObjects.Model.Exchangers;
using WELRODOR.Utils;

namespace Veldabex.Jobs.JobsLib
{
    public class ExchangerWebServiceJob : VeldabexJob
    {
        #region Properties

        /// <summary>
        /// For example, "1", "true" or "TRUE" give true, while "yes" or a missing parameter give
        /// false.
        /// </summary>
        bool Simulate
        {
            get { return Parameters.Count > 0 && Parameters.ContainsKey("simulate") && (Parameters["simulate"] == "1" || (Parameters["simulate"]).ToLower() == "true"); }
        }

        #endregion

        #region Constructor

        public ExchangerWebServiceJob() : base() { }

        #endregion

        #region Methods

        #region Private Methods

        /// <summary>
        /// Rows whose id comes back as Guid.Empty, and mandators that GetMandator returns as null,
        /// are skipped without a log. A mandator is kept only if it has an ExchangeManager with at
        /// least one available exchanger.
        /// </summary>
        private List<Mandator> GetJobMandators()
        {
            List<Mandator> mandators = new List<Mandator>();

            DataTable dt = BOMandator.GetActiveMandators();
            foreach (DataRow dr in dt.Rows)
            {
                Guid mandatorId = CommonHelper.GetGuid(dr["id"].ToString());
                if (mandatorId != Guid.Empty)
                {
                    Mandator mandator = BOMandator.GetMandator(mandatorId);
                    if (mandator != null)
                    {
                        if (mandator.ExchangeManager != null && mandator.ExchangeManager.AvailableExchangers.Count > 0)
                        {
                            log.InfoFormat("Found #{0} BRIVOVIK Exchangers configured for mandator {1}", mandator.ExchangeManager.AvailableExchangers.Count, mandator.Name); 
                            mandators.Add(mandator);
                        }
                        else
                        {
                            log.InfoFormat("No Exchangers available for the given mandator {0}! (No default configuration available)", mandator.Name);
                        }
                    }
                }
            }
            return mandators;
        }

        /// <summary>
        /// For example, qualification Q with rows (StartProgress, active, TPM) and (Progress,
        /// inactive) gives {Q: ["StartProgress"]}. A qualification with no active TPM exchanger
        /// gets no key, so Run never visits it.
        /// </summary>
        private Dictionary<Guid, List<string>> GetMandatorQualificationsExchangers(Mandator mandator)
        {
            //create the GUID => [CODE_KEY][CODE_KEY] => because it is a qualification and 2 matching exchanger //vstatus , vprogress
            Dictionary<Guid, List<string>> qualificationExchangers = new Dictionary<Guid, List<string>>();

            if (mandator != null)
            {
                DataTable qualificationsData = BOQualifications.SelectAll(mandator.Id);

                if (qualificationsData != null && qualificationsData.Rows.Count > 0)
                {
                    log.InfoFormat("Found {0} qualifications for the mandator {1}, starting qualification loop", qualificationsData.Rows.Count, mandator.Name); 

                    foreach (DataRow qualificationRow in qualificationsData.Rows)
                    {
                        // new Guid throws on text that is not a GUID. This method is called
                        // outside Run's try block, so that exception ends the whole run.
                        Guid qualificationId = new Guid(qualificationRow[@"id"].ToString());

                        //now the exchangers for this qualification id
                        DataTable exchangersTable = BOExchanger.GetExchangers(mandator, qualificationId);
                        
                        if (exchangersTable != null && exchangersTable.Rows.Count > 0)
                        {
                            //now loop the exchanger table and get the real exchangers we need 
                            foreach (DataRow exchangerRow in exchangersTable.Rows)
                            {
                                // bool.Parse accepts "True" or "False" in any casing. Other text
                                // throws and ends the run the same way. Null or false rows are
                                // logged and skipped.
                                if (exchangerRow[@"isActive"] != null && exchangerRow[@"isActive"] != DBNull.Value && bool.Parse(exchangerRow[@"isActive"].ToString()) == true)
                                {
                                    // The type is compared without regard to case. Active rows of
                                    // other types are dropped without a log line.
                                    if (exchangerRow[@"exchangerType"].ToString().ToUpper().Equals(ExchangerType.Type.Tpm.ToString().ToUpper())) //We need only TPM Exchangers
                                    {
                                        log.InfoFormat("Found active configured exchangers {0} for the mandator {1}", exchangerRow[@"codeKey"].ToString(), mandator.Name); 

                                        // The list is created on the first match. A repeated code
                                        // key is added twice, but Run only tests Contains, so it
                                        // still executes once.
                                        if (!qualificationExchangers.ContainsKey(qualificationId))
                                        {
                                            qualificationExchangers.Add(qualificationId, new List<string>());
                                        }

                                        qualificationExchangers[qualificationId].Add(exchangerRow[@"codeKey"].ToString());

                                    }
                                }
                                else
                                {
                                    log.InfoFormat("Exchanger {0} in Qualification {1} is currently not activated for the mandator {2}", exchangerRow[@"codeKey"].ToString(), qualificationId, mandator.Name); 
                                }
                            }
                        }
                        else
                        {
                            log.InfoFormat("Qualification {0} doesn't have any Exchanger defined currently, ignoring qualification", qualificationId); 
                        }

                    }

                }
                else
                {
                    log.InfoFormat("No qualification found for the mandator {0}", mandator.Name); 
                }
            }

            return qualificationExchangers;
        }

        private void ExecuteWebService(Mandator mandator, ExchangerType.ExchangeLogic logic, Guid qualificationId)
        {
            log.InfoFormat("Executing exchangers {0} for qualification {1} in the mandator {2}", logic.ToString(), qualificationId, mandator.Name); 

            //at first create the desired web service
            IExchanger exchanger = ExchangeFactory.CreateExporter(mandator, logic.ToString(), qualificationId);

            if (exchanger!=null)
            {
                // bool.GetHashCode returns 1 for true and 0 for false, so the log shows 1 or 0.
                log.InfoFormat("Setting Simulation flag = {0}  for exchanger {1}", Simulate.GetHashCode().ToString(), logic.ToString()); 
                exchanger.SimulateExporter = Simulate;

                bool runByOther = false;
                try
                {
                    // Any exception other than DuplicateException is logged and swallowed, so Run
                    // continues with the next exchanger.
                    exchanger.JobRun(mandator.ScriptUser);
                }
                catch (DuplicateException) //in case that the job is allready running, go continue, do NOT mess up files
                {
                    // Keeps the finally block from clearing a running state that belongs to the
                    // other execution.
                    runByOther = true;
                    log.WarnFormat("Exchangers {0} for qualification {1} in the mandator {2} is allready being executed, no parallism is allowed", logic.ToString(), qualificationId, mandator.Name); 
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Exchangers {0} for qualification {1} in the mandator {2} caused an error {3}", logic.ToString(), qualificationId, mandator.Name, ex.ToString()); 
                }
                finally
                {
                    //set the state to false, needed if the Job crashes unexpected; the running state of another execution stays
                    if (!runByOther)
                        exchanger.ChangeExchangerState(false);
                }
            }
        }
        #endregion

        #region OverridenBaseMethods


        protected override void Run()
        {
            //find all mandators and each qualification having exchangers configured to execute
            List<Mandator> mandators = GetJobMandators();

            //loop these
            foreach (Mandator mandator in mandators)
            {
                Dictionary<Guid, List<string>> qualificationExchangers = GetMandatorQualificationsExchangers(mandator);

                //execute each exchanger found
                foreach (KeyValuePair<Guid, List<string>> qual in qualificationExchangers)
                {
                    try
                    {
                        log.InfoFormat("Executing exchangers for qualification {0} in the mandator {1}", qual.Key.ToString(), mandator.Name);

                        // The order is fixed no matter how the list is ordered: StartProgress,
                        // Progress, FinishProgress, then the exports. Code keys must match the
                        // enum names exactly, because List.Contains compares case-sensitively.
                        if (qual.Value.Contains(ExchangerType.ExchangeLogic.StartProgress.ToString()))
                        {
                            ExecuteWebService(mandator, ExchangerType.ExchangeLogic.StartProgress, qual.Key);
                        }
                        
                        if (qual.Value.Contains(ExchangerType.ExchangeLogic.Progress.ToString()))
                        {
                            ExecuteWebService(mandator, ExchangerType.ExchangeLogic.Progress, qual.Key);
                        }

                        if (qual.Value.Contains(ExchangerType.ExchangeLogic.FinishProgress.ToString()))
                        {
                            ExecuteWebService(mandator, ExchangerType.ExchangeLogic.FinishProgress, qual.Key);
                        }

                        // The outer check only groups the two exports. Each is tested on its own,
                        // so both can run, administrators first.
                        if (qual.Value.Contains(ExchangerType.ExchangeLogic.ExportAdministrators.ToString()) || qual.Value.Contains(ExchangerType.ExchangeLogic.ExportAdministratorsOrdinaryEmployees.ToString()))
                        {
                            if (qual.Value.Contains(ExchangerType.ExchangeLogic.ExportAdministrators.ToString()))
                            {
                                ExecuteWebService(mandator, ExchangerType.ExchangeLogic.ExportAdministrators, qual.Key);
                            }
                            if (qual.Value.Contains(ExchangerType.ExchangeLogic.ExportAdministratorsOrdinaryEmployees.ToString()))
                            {
                                ExecuteWebService(mandator, ExchangerType.ExchangeLogic.ExportAdministratorsOrdinaryEmployees, qual.Key);
                            }
                        }
                                        
                        if (qual.Value.Contains(ExchangerType.ExchangeLogic.ExportAllEmployees.ToString()))
                        {
                            ExecuteWebService(mandator, ExchangerType.ExchangeLogic.ExportAllEmployees, qual.Key);
                        }

                    }
                    catch (Exception ex)
                    {
                        // Only the current qualification is abandoned; the loop continues with the
                        // next one.
                        log.ErrorFormat("Error during execution of Job / Webservice BRIVOVIK for Mandator {0}: {1}", mandator.Name, ex.ToString());
                    }
                }
            }
        }

        #endregion

        #endregion
    }
}
