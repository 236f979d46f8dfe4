/*
 * Calls BOMandator.WebMethods.DeleteAllOldMandators and only logs what it returns: a dictionary
 * from each mandator's internal GUID to its name. Run writes start and end markers around either
 * the count plus one line per returned entry, or a single "none found" line.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using log4net;
using Veldabex.BizObjects;


namespace Veldabex.Jobs.JobsLib
{
    public class DeleteMandatorJob : VeldabexJob
    {
        #region Internal Members

        /// <summary>
        /// Static and keyed to the declaring type, so every instance of this job writes through the
        /// same logger.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Constructor

        public DeleteMandatorJob() : base() { }

        #endregion

        #region Methods

        #region Protected Methods

        /// <summary>
        /// A null result and an empty dictionary take the same else branch. The returned dictionary
        /// only decides which log lines are written.
        /// </summary>
        protected override void Run()
        {
            log.Info(@"Start Job for deleting marked Mandators");
            log.Info(@"Getting deleted Mandators -> DeleteAllOldMandators");

            //just get the dictionaray
            Dictionary<Guid, String> dictionaryInternalIdMandatorName = BOMandator.WebMethods.DeleteAllOldMandators();

            //now log the result
            if (dictionaryInternalIdMandatorName != null && dictionaryInternalIdMandatorName.Count > 0)
            {
                log.InfoFormat("Found #{0} Mandators which have been deleted", dictionaryInternalIdMandatorName.Count.ToString());

                foreach (KeyValuePair<Guid, string> mandatorData in dictionaryInternalIdMandatorName)
                {
                    log.InfoFormat("Mandator {0} with internal GUID {1} has been deleted", mandatorData.Value, mandatorData.Key);
                }
            }
            else
            {
                log.Info(@"No Mandators found which must be deleted");
            }

            log.Info(@"End Job for deleting marked Mandators");
        }
        
        #endregion

        #endregion
    }
}
