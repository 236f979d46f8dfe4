using System;
using System.ServiceProcess;
using System.Threading;

namespace Veldabex.Jobs
{
  public class JobServiceControl
  {
    /// <summary>
    /// Every custom-name call overwrites this static field, and so does every default overload.
    /// Installed, State and VeldabexServiceName report on the last name passed, which need not be
    /// the default.
    /// </summary>
    private static string VeldabexGivenServiceName = VeldabexJobsServiceNameDefault;
    public const string VeldabexJobsServiceNameDefault = "VeldabexJobs";
    /// <summary>
    /// This must match the name of the event that the jobs process creates. AwakeJobsThread can
    /// only open an event that already exists.
    /// </summary>
    public const string VeldabexJobAwakeEvent = "VELDABEX_JOBS_WAKE_UP_EVENT";


    /// <summary>
    /// Start the Veldabex Jobs Service using default name
    /// </summary>
    public static void StartService()
    {
      StartService(JobServiceControl.VeldabexJobsServiceNameDefault);
    }

    /// <summary>
    /// Start the Veldabex Jobs Service using a custom name
    /// </summary>
    public static void StartService(string ServiceName)
    {
      JobServiceControl.VeldabexGivenServiceName = ServiceName;
      // A blank or whitespace-only name falls back to the default. A null name throws
      // NullReferenceException at Trim().
      if (JobServiceControl.VeldabexGivenServiceName.Trim().Equals(string.Empty)) {
        JobServiceControl.VeldabexGivenServiceName = VeldabexJobsServiceNameDefault;
      }
      using (ServiceController sc = new ServiceController(JobServiceControl.VeldabexGivenServiceName))
      {
        // The service is started only from Stopped. Pending and Paused states are left alone, and
        // the call returns without waiting for Running.
        if (sc.Status.Equals(ServiceControllerStatus.Stopped))
          sc.Start();
      }
    }


    /// <summary>
    /// Stop the Veldabex Jobs Service using default name
    /// </summary>
    public static void StopService()
    {
      StopService(JobServiceControl.VeldabexJobsServiceNameDefault);
    }


    /// <summary>
    /// Stop the Veldabex Jobs Service using a custom name
    /// </summary>
    public static void StopService(string ServiceName)
    {
      JobServiceControl.VeldabexGivenServiceName = ServiceName;
      if (JobServiceControl.VeldabexGivenServiceName.Trim().Equals(string.Empty)) {
        JobServiceControl.VeldabexGivenServiceName = VeldabexJobsServiceNameDefault;
      }
      using (ServiceController sc = new ServiceController(JobServiceControl.VeldabexGivenServiceName))
      {
        // A paused service can be stopped directly. Pending states are ignored.
        if (sc.Status.Equals(ServiceControllerStatus.Running) || sc.Status.Equals(ServiceControllerStatus.Paused))
          sc.Stop();
      }
    }

    /// <summary>
    /// Continue the Veldabex Jobs Service using default name
    /// </summary>
    public static void ContinueService()
    {
      ContinueService(JobServiceControl.VeldabexJobsServiceNameDefault);
    }


    /// <summary>
    /// Continue the Veldabex Jobs Service using a custom name
    /// </summary>
    public static void ContinueService(string ServiceName)
    {
      JobServiceControl.VeldabexGivenServiceName = ServiceName;
      if (JobServiceControl.VeldabexGivenServiceName.Trim().Equals(string.Empty)) {
        JobServiceControl.VeldabexGivenServiceName = VeldabexJobsServiceNameDefault;
      }
      using (ServiceController sc = new ServiceController(JobServiceControl.VeldabexGivenServiceName))
      {
        // Continue is only valid from Paused, so any other state is a no-op.
        if (sc.Status.Equals(ServiceControllerStatus.Paused))
          sc.Continue();
      }
    }

    /// <summary>
    /// Pause the Veldabex Jobs Service using default name
    /// </summary>
    public static void PauseService()
    {
      PauseService(JobServiceControl.VeldabexJobsServiceNameDefault);
    }

    /// <summary>
    /// Pause the Veldabex Jobs Service using a custom name
    /// </summary>
    public static void PauseService(string ServiceName)
    {
      JobServiceControl.VeldabexGivenServiceName = ServiceName;
      if (JobServiceControl.VeldabexGivenServiceName.Trim().Equals(string.Empty)) {
        JobServiceControl.VeldabexGivenServiceName = VeldabexJobsServiceNameDefault;
      }
      using (ServiceController sc = new ServiceController(JobServiceControl.VeldabexGivenServiceName))
      {
        // Only a running service is paused. Pending states are ignored.
        if (sc.Status.Equals(ServiceControllerStatus.Running))
          sc.Pause();
      }
    }

    /// <summary>
    /// Returns boolean indicating if the Veldabex Jobs Service is installed or not
    /// </summary>
    public static bool Installed
    {
      get
      {
        try
        {
          using (var sc = new ServiceController(JobServiceControl.VeldabexGivenServiceName))
          {
            var status = sc.Status; // throws for a service that is not installed
          }
        }
        catch
        {
          // Every exception counts as not installed, including access errors from reading Status.
          return false;
        }
        return true;
      }
    }


    /// <summary>
    /// Get/Retrieve the current running status of the Veldabex Jobs Service
    /// </summary>
    public static ServiceControllerStatus State
    {
      get
      {
        ServiceController sc = null;
        try
        {
          sc = new ServiceController(JobServiceControl.VeldabexGivenServiceName);
          return sc.Status;
        }
        catch
        {
          // Any failure reads as Stopped, including a service that is not installed. Use Installed
          // to tell the two cases apart.
          return ServiceControllerStatus.Stopped;
        }
        finally
        {
          if (sc != null)
          {
            sc.Dispose();
          }
        }
      }
    }

    /// <summary>
    /// Tries to awake the running ManagerJobThread if existing. This method will not create a non-existing thread.
    /// </summary>
    /// <returns>True if a running ManagerJobThread was successfully awaked.</returns>
    public static bool AwakeJobsThread()
    {
      // Only WaitHandleCannotBeOpenedException maps to false. Other exceptions, such as access
      // denied on the event, reach the caller.
      try
      {
        // try to get a handle of veldabex-jobs process event
        using (var handle = EventWaitHandle.OpenExisting(JobServiceControl.VeldabexJobAwakeEvent))
        {
          // signalize the handle
          handle.Set();
        }
      }
      catch (WaitHandleCannotBeOpenedException)
      {
        // can not open the existing event handle - maybe veldabex-jobs is not running anymore.
        return false;
      }
      return true;

    }

    /// <summary>
    /// Returns the ServiceName that's currently used to control the VeldabexJobs-Service.
    /// </summary>
    public static string VeldabexServiceName
    {
      get
      {
        return VeldabexGivenServiceName;
      }
    }

  }
}
