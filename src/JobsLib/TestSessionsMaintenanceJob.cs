/*
 * Runs two independent maintenance passes over test sessions and logs a summary line for each. The
 * first pass deletes unused sessions and moves old open sessions to the closing state after saving
 * their statistics. The second writes statistics for closed sessions that lack them and fills in
 * missing question statistics. Each pass has its own data layer and catch, so a failure in the
 * first still lets the second run.
 */
using System;
using System.Reflection;

using log4net;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.Jobs.JobsLib
{
    public class TestSessionsMaintenanceJob : VeldabexJob
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public TestSessionsMaintenanceJob()
        {
        }

        protected override void Run()
        {
            log.Info("Start Job");

            log.Info("Start closing old test sessions");
            string sessionResults;
            try
            {
                DataLayerDb dataLayerDb = new DataLayerDb();
                int sessionsRemoved = dataLayerDb.DeleteUnusedTestSessionsPhysical();

                var dataTable = dataLayerDb.GetOldOpenTestSessions(30);
                int sessionsDone = 0;
                foreach (System.Data.DataRow row in dataTable.Rows)
                {
                    // The id column is unboxed straight to Guid; any other type throws and ends
                    // this pass, with the exception message as its log line.
                    Guid id = (Guid)row["id"];
                    var testSession = dataLayerDb.GetTestSession(id, SerializeOptions.Default);
                    // Only sessions that actually load count toward the closed total.
                    if (testSession != null)
                    {
                        // Statistics are saved before the session itself, which is then stored
                        // with the closing state.
                        testSession.State = TestSession.TestSessionState.tssClosing;
                        dataLayerDb.SaveTestSessionStatistics(testSession);
                        dataLayerDb.SaveTestSession(testSession, SerializeOptions.Default);
                        sessionsDone++;
                    }
                }

                sessionResults = "Removed " + sessionsRemoved.ToString();
                sessionResults = sessionResults + ", Closed " + sessionsDone.ToString();
            }
            catch (Exception exc)
            {
                // On failure the summary line becomes the exception message, and any counts
                // gathered so far are not logged.
                sessionResults = exc.Message;
            }
            log.Info(sessionResults);
            log.Info("End closing old test sessions");

            log.Info("Start generating missing test stats");
            sessionResults = "";
            try
            {
                var dataLayerDb = new DataLayerDb();
                var dt = dataLayerDb.GetClosedTestSessionsWithoutStats();

                int sessionsDone = 0;
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    Guid id = (Guid)row["id"];
                    var testSession = dataLayerDb.GetTestSession(id, SerializeOptions.Default);
                    if (testSession != null)
                    {
                        dataLayerDb.SaveTestSessionStatistics(testSession);
                        sessionsDone++;
                    }
                }

                dt = dataLayerDb.GetStatsTestSessionsWithMissingQuestionStats();
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    Guid id = (Guid)row["id"];
                    var testSession = dataLayerDb.GetTestSession(id, SerializeOptions.Default);
                    if (testSession != null)
                    {
                        dataLayerDb.SaveMissingTestSessionStatistics(testSession);
                        // This counter also includes the sessions handled in the first loop of
                        // this pass, so the 'Generated' figure is the sum of both loops.
                        sessionsDone++;
                    }
                }

                sessionResults = "Generated " + sessionsDone.ToString();
            }
            catch (Exception exc)
            {
                sessionResults = exc.Message;
            }
            log.Info(sessionResults);
            log.Info("End generating missing test stats");

            log.Info("End Job");
        }
    }
}
