/*
 * Runs a Windows service whose one worker thread polls a ProcessJobs object built from the
 * ProcessId setting, the Veldabex connection string and the stop event. Each pass waits until the
 * service is stopped or not paused, calls ProcessOne, then waits up to PollingIntervalSeconds for
 * the stop event or the named wake-up event. Pause and continue toggle the not-paused event that
 * gates each pass.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using log4net;

[assembly: log4net.Config.XmlConfigurator]

namespace Veldabex.Jobs
{
  /// <summary>
  /// The service VeldabexJobs: its ManagerJobThread runs the jobs queued for the process id of App.config.
  /// </summary>
  public class VeldabexJobsService : ServiceBase
  {
    private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
    private readonly ManualResetEvent _notPaused = new ManualResetEvent(true);
    private Thread _thread;

    public VeldabexJobsService()
    {
      ServiceName = JobServiceControl.VeldabexJobsServiceNameDefault;
      CanPauseAndContinue = true;
    }

    public static void Main()
    {
      ServiceBase.Run(new VeldabexJobsService());
    }

    protected override void OnStart(string[] args)
    {
      _stopEvent.Reset();
      _thread = new Thread(ManagerJobThread) { Name = "ManagerJobThread" };
      _thread.Start();
    }

    protected override void OnStop()
    {
      _stopEvent.Set();
      // Blocks until the worker finishes its current pass and leaves the loop.
      _thread.Join();
    }

    protected override void OnPause()
    {
      _notPaused.Reset();
    }

    protected override void OnContinue()
    {
      _notPaused.Set();
    }

    private void ManagerJobThread()
    {
      // int.Parse throws on a missing or non-numeric setting, and this call is outside the loop's
      // try.
      var processId = int.Parse(ConfigurationManager.AppSettings["ProcessId"]);
      var pollingInterval = TimeSpan.FromSeconds(int.Parse(ConfigurationManager.AppSettings["PollingIntervalSeconds"]));
      log.InfoFormat("Jobs thread started for process id {0}", processId);
      using (var wakeUp = new EventWaitHandle(false, EventResetMode.AutoReset, JobServiceControl.VeldabexJobAwakeEvent))
      using (var processJobs = new ProcessJobs(processId, ConfigurationManager.ConnectionStrings["Veldabex"].ConnectionString, _stopEvent))
      {
        // WaitAny gives the lowest signalled index, so stop wins when both events are set. While
        // paused, only stop ends this wait.
        while (WaitHandle.WaitAny(new WaitHandle[] { _stopEvent, _notPaused }) != 0)
        {
          try
          {
            processJobs.ProcessOne();
          }
          catch (Exception e)
          {
            log.Error("Caught exception while processing jobs", e);
          }
          WaitHandle.WaitAny(new WaitHandle[] { _stopEvent, wakeUp }, pollingInterval);
        }
      }
      log.Info("Jobs thread stopped");
    }
  }
}
