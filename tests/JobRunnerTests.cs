/*
 * Runs single jobs through ProcessJobs against the rebuilt test database and checks the result
 * code, message and duration written back to the jobs row. The runner creates ProbeJob from its
 * type name, so the job reports what it saw through static fields that each test reads after the
 * run. The tests cover type jobs, program jobs, unknown types, job ownership by process id, the
 * Mandator parameter and the exceeded flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Veldabex.Jobs.JobsLib;
using Xunit;

namespace Veldabex.Jobs.Tests
{
  /// <summary>A job of the tests' own that tells what VeldabexJob handed it.</summary>
  public class ProbeJob : VeldabexJob
  {
    /// <summary>
    /// These fields are static because the runner creates the instance, not the test. Test
    /// parallelization is disabled in TestDb, so no two tests write them at once.
    /// </summary>
    public static List<string> MandatorNames;
    public static bool Exceeded;

    protected override void Run()
    {
      MandatorNames = Mandators.Select(m => m.Name).ToList();
      // Sleeps half a second past ErrorTimeSpan, which is taken here as seconds. With
      // errorTimeSpan 1 that is 1500 ms, so ExecutionExceeded is already true when it is read.
      Thread.Sleep(ErrorTimeSpan * 1000 + 500);
      Exceeded = ExecutionExceeded;
    }
  }

  public class JobRunnerTests
  {
    public JobRunnerTests()
    {
      // xUnit creates a new instance for each test, so every test starts on a freshly built
      // schema.
      TestDb.Reset();
    }

    [Fact]
    public void TypeJobRecordsOkWithItsParametersAndDuration()
    {
      var row = TestDb.RunJob("Veldabex.Jobs.TestJob", "a=1");

      Assert.Equal(0, row["resultCode"]);
      // The message is the result text, then a semicolon, then the job's parameters.
      Assert.Equal("result=Ok.;a=1", row["resultMessage"]);
      Assert.NotEqual(DBNull.Value, row["durationMilliseconds"]);
    }

    [Fact]
    public void UnknownTypeAndUnknownJobTypeAreRecorded()
    {
      var row = TestDb.RunJob("Veldabex.Jobs.NoSuchJob", "x=y", imageName: "/nowhere/none.dll");
      Assert.Equal(-999, row["resultCode"]);
      Assert.StartsWith("result=Unable to create the veldabex job of type Veldabex.Jobs.NoSuchJob", row["resultMessage"].ToString());

      row = TestDb.RunJob("Veldabex.Jobs.TestJob", jobType: 7);
      Assert.Equal(-1000, row["resultCode"]);
      Assert.Equal("result=Unknown job type", row["resultMessage"]);
      Assert.Equal(DBNull.Value, row["durationMilliseconds"]);
    }

    [Fact]
    public void ExeJobRunsTheProgramAndIsKilledByTheStopEvent()
    {
      // Job type 1 starts imageName with the parameters as its arguments; here that is a sleep of
      // a tenth of a second.
      var row = TestDb.RunJob(null, "0.1", jobType: 1, imageName: "/bin/sleep");
      Assert.Equal(0, row["resultCode"]);
      Assert.Equal("result=Ok.;0.1", row["resultMessage"]);

      var started = DateTime.Now;
      // The stop event is already set, so the 30 second sleep has to be killed. The 10 second
      // bound shows that the run did not wait it out.
      row = TestDb.RunJob(null, "30", jobType: 1, imageName: "/bin/sleep", stopEvent: new ManualResetEvent(true));
      Assert.Equal(-1, row["resultCode"]);
      Assert.Equal("result=Process was killed.;30", row["resultMessage"]);
      Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void AJobIsTakenOnceAndOnlyByItsProcess()
    {
      TestDb.Exec("insert into jobs (name, typeName, processId) values ('mine', 'Veldabex.Jobs.TestJob', 1), ('other', 'Veldabex.Jobs.TestJob', 2)");
      using (var processJobs = new ProcessJobs(1, TestDb.ConnectionString, new ManualResetEvent(false)))
      {
        // The second call finds nothing to take. The job of process 1 has already started, and the
        // other job belongs to process 2, as the last assert confirms through the same stored
        // function.
        processJobs.ProcessOne();
        processJobs.ProcessOne();
      }

      var jobs = TestDb.Table("select name, resultCode, startedAt from jobs order by name");
      Assert.Equal(0, jobs.Rows[0]["resultCode"]);
      Assert.Equal(DBNull.Value, jobs.Rows[1]["startedAt"]);
      Assert.Empty(TestDb.Table("select * from sp_GetNextJobToExecute(1)").Rows.Cast<object>());
    }

    [Fact]
    public void TheMandatorParameterLimitsTheJobToThatMandator()
    {
      TestDb.Exec("insert into mandators (name) values ('Alpha'), ('Beta'); insert into mandators (name, is_deleted) values ('Gone', true)");

      TestDb.RunJob(typeof(ProbeJob).FullName);
      Assert.Equal(new[] { "Alpha", "Beta" }, ProbeJob.MandatorNames);

      // The parameter matches the mandator name regardless of case. The deleted mandator is not
      // handed to the job in either run.
      TestDb.RunJob(typeof(ProbeJob).FullName, "Mandator=beta");
      Assert.Equal(new[] { "Beta" }, ProbeJob.MandatorNames);
    }

    [Fact]
    public void AJobPastItsErrorTimeSpanOrStoppedIsMarkedExceeded()
    {
      TestDb.Exec("insert into jobs (name, typeName, errorTimeSpan) values ('slow', @p0, 1)", typeof(ProbeJob).FullName);
      using (var processJobs = new ProcessJobs(1, TestDb.ConnectionString, new ManualResetEvent(false)))
      {
        processJobs.ProcessOne();
      }
      Assert.True(ProbeJob.Exceeded);

      TestDb.RunJob(typeof(ProbeJob).FullName);
      Assert.False(ProbeJob.Exceeded);
      // With no errorTimeSpan on the row, the run counts as in time. A set stop event alone marks
      // it exceeded.
      TestDb.RunJob(typeof(ProbeJob).FullName, stopEvent: new ManualResetEvent(true));
      Assert.True(ProbeJob.Exceeded);
    }
  }
}
