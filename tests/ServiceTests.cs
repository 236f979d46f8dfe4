/*
 * Starts the jobs service in process and checks, through the jobs table, two things.
 * AwakeJobsThread makes the job thread take a new job. While paused, the thread takes none until
 * the service continues.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Veldabex.Jobs.Tests
{
  public class ServiceTests
  {
    private class Service : VeldabexJobsService
    {
      /// <summary>
      /// Exposes the protected service callbacks so the test can call them directly.
      /// </summary>
      public void Start() { OnStart(null); }
      public void Pause() { OnPause(); }
      public void Continue() { OnContinue(); }
      public void Stop() { OnStop(); }
    }

    private static bool Done(string name, int seconds)
    {
      // Polls every 100 ms until the named job has a result code, or until the seconds run out.
      var watch = Stopwatch.StartNew();
      while (watch.Elapsed.TotalSeconds < seconds)
      {
        if (TestDb.Table("select 1 from jobs where name = @p0 and resultCode is not null", name).Rows.Count > 0)
        {
          return true;
        }
        Thread.Sleep(100);
      }
      return false;
    }

    [Fact]
    public void TheJobThreadTakesAJobWhenWokenAndNoneWhilePaused()
    {
      TestDb.Reset();
      // No service is running yet, so waking reports false.
      Assert.False(JobServiceControl.AwakeJobsThread());

      var service = new Service();
      service.Start();
      try
      {
        // Gives the job thread a second to start before it is woken.
        Thread.Sleep(1000);
        TestDb.Exec("insert into jobs (name, typeName) values ('first', 'Veldabex.Jobs.TestJob')");
        Assert.True(JobServiceControl.AwakeJobsThread());
        Assert.True(Done("first", 15));

        service.Pause();
        TestDb.Exec("insert into jobs (name, typeName) values ('second', 'Veldabex.Jobs.TestJob')");
        JobServiceControl.AwakeJobsThread();
        // While paused, the woken thread leaves the second job alone for two seconds.
        Assert.False(Done("second", 2));

        service.Continue();
        Assert.True(Done("second", 15));
      }
      finally
      {
        service.Stop();
      }
    }
  }
}
