/*
 * Rebuilds the recertification overview admin cache. By default it first truncates the whole
 * cache. It then repopulates the cache for each mandator that shows the recertification dashboard
 * tile, using that mandator's allowed certification types.
 */
using System;
using System.Diagnostics;

using WELRODOR.Utils;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Caching;

namespace Veldabex.Jobs.JobsLib
{
    public class RecertificationOverviewAdminCacheGeneratorJob : VeldabexJob
    {
        private static readonly string RecertificationTileKey = "RZ";
        private static readonly string DoTruncateParamName = "dotruncate";

        private readonly RecertificationOverviewAdminCacheManager _cacheManager;

        /// <summary>
        /// True unless the dotruncate parameter is present and reads as false, with true passed as
        /// GetBool's fallback. So no parameter or 'true' means truncate, and 'false' skips
        /// truncation.
        /// </summary>
        private bool DoTruncate => !(Parameters.ContainsKey(DoTruncateParamName) && !CommonHelper.GetBool(Parameters[DoTruncateParamName], true));

        public RecertificationOverviewAdminCacheGeneratorJob() => _cacheManager = new RecertificationOverviewAdminCacheManager();

        protected override void Run()
        {
            if (DoTruncate)
            {
                var truncationResult = _cacheManager.TruncateCache();
                // A failed truncation stops the run before any mandator is populated.
                if (truncationResult.Failure)
                {
                    log.ErrorFormat("Truncation of recertification overview cache failed with result: {0}", truncationResult.Error);
                    return;
                }
            }

            foreach (var mandator in Mandators)
            {
                if (!mandator.DashBoardTiles.Contains(RecertificationTileKey))
                {
                    log.InfoFormat("Skipping mandator {0} as no recertification dashboard tile is configured.", mandator.Name);
                    continue;
                }

                var watch = new Stopwatch();
                watch.Start();
                var certificationTypes = BOExpiredItems.GetAllowedCertificationTypesForMandator(mandator.Id);
                var populationResult = _cacheManager.PopulateCache(mandator.Id, certificationTypes);
                // The elapsed time is logged whether or not population succeeded. A failure is
                // logged, and the next mandator still runs.
                log.InfoFormat("Took {0} to populate recertification overview cache for mandator {1}", watch.Elapsed, mandator.Name);
                if (populationResult.Failure)
                {
                    log.ErrorFormat("Population of recertification overview cache for mandator {0} failed with result: {1}", mandator.Name, populationResult.Error);
                    continue;
                }
            }
        }
    }
}
