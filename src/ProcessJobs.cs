/*
 * Runs at most one queued job per ProcessOne call. It asks sp_GetNextJobToExecute for the next job
 * for this process id. Depending on the job type, it either creates an IVeldabexJob by reflection
 * and runs it in this process, or starts an external executable. The outcome and elapsed
 * milliseconds are written back through sp_SetJobResult. The stop event given to the constructor
 * is handed to in-process jobs, and is also waited on next to an external process so a stop
 * request kills it. The database connection is closed after every call.
 */
using System;
using log4net;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Veldabex.DataAccess;
using System.Collections.Generic;
using System.Data.SqlClient;
using Veldabex.Core.Interfaces;
using System.Data;
using System.Linq;
using Veldabex.BizObjects;
using System.Data.SqlTypes;

namespace Veldabex.Jobs
{
  public class ProcessJobs : IDisposable
  {
    private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private int _processId;
    private DbAccess _database;
    private ManualResetEvent _stopEvent;

    public ProcessJobs(int processId, string connectionString, ManualResetEvent stopEvent)
    {
      Mandator.RequiresMandatorConfigurations();

      _processId = processId;
      _database = new DbAccess();
      _stopEvent = stopEvent;
    }

    private void SetResult(Guid id, int resultCode, string resultMessage, string parameters = null, Stopwatch stopWatch = null)
    {
      // The outcome is packed into one string. For example, message "Ok." with parameters "a=1"
      // becomes "result=Ok.;a=1", and without parameters it becomes "result=Ok.".
      resultMessage = string.IsNullOrEmpty(parameters) ? "result=" + resultMessage : "result=" + resultMessage + ";" + parameters;

      var p = new List<SqlParameter>
      {
        new SqlParameter("@id", id),
        new SqlParameter("@resultCode", resultCode),
        new SqlParameter("@resultMessage", resultMessage)
      };

      // When there is no stopwatch, the duration parameter is left out entirely instead of being
      // sent as zero.
      if (stopWatch != null)   // for undetected job, stopwatch is null
      {
        // Stopping first keeps the elapsed time fixed at the moment the result is recorded.
        if (stopWatch.IsRunning)
        {
          stopWatch.Stop();
        }
        p.Add(new SqlParameter("@durationMilliseconds", System.Data.SqlDbType.BigInt) { Value = stopWatch.ElapsedMilliseconds });
      }
      
      _database.Execute("sp_SetJobResult", p);
    }

    public void ProcessOne()
    {
      DataSet dataSet = null;
      try
      {
        var p = new List<SqlParameter>();
        p.Add(new SqlParameter("@processId", _processId));

        dataSet = _database.GetDataSetRows("sp_GetNextJobToExecute", p);
        // No returned row means no job is pending, so nothing is recorded and the call simply
        // ends.
        if (dataSet == null || dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
        {
          return;
        }

        var row = dataSet.Tables[0].Rows[0];

        // These casts sit outside the inner catch. A null or differently typed column throws out
        // of ProcessOne after the finally block has run, and no job result is written.
        var id = (Guid)row["id"];
        var name = row["name"].ToString();
        var imageName = row["imageName"].ToString();
        var typeName = row["typeName"].ToString();
        var parameters = row["parameters"].ToString();

        var warnTimeSpan = (int)row["warnTimeSpan"];
        var errorTimeSpan = (int)row["errorTimeSpan"];

        log.DebugFormat("Found job to execute: {0} {1} {2} {3}", name, imageName, typeName, parameters);

        // Started before dispatch, so the recorded duration also covers assembly loading or
        // process start-up.
        var stopWatch = new Stopwatch();
        stopWatch.Start();

        var jobType = (int)row["jobType"];
        try
        {
          switch (jobType)
          {
            case (int)JobType.TypeJob:
              RunTypeJob(id, imageName, typeName, parameters, warnTimeSpan, errorTimeSpan, stopWatch);
              break;
            case (int)JobType.ExeJob:
              RunExeJob(id, imageName, parameters, stopWatch);
              break;
            default:
              // Recorded without parameters or a stopwatch, so no duration is stored for an
              // unknown type.
              SetResult(id, -1000, "Unknown job type");
              break;
          }
        }
        catch (Exception e)
        {
          log.DebugFormat("Exception while trying to execute job {0} {1} {2} {3}", name, imageName, typeName, parameters);
          log.Fatal("Caught exception", e);
          // Any exception from running a job, including one thrown by the job's own Run, is
          // recorded as code -999 with the exception text.
          SetResult(id, -999, e.Message, parameters, stopWatch);
        }
      }
      finally
      {
        // release the resources for the job result set because they've maybe changes by processing the job.
        if (dataSet != null)
        {
          dataSet.Dispose();
        }

        // release the database connection. a new one will be opened on demand.
        _database.CloseConnection();
      }
    }

    /// <summary>
    /// Looks up the job type in three steps: first among assemblies already loaded, then from the
    /// assembly file, and otherwise records a failure.
    /// </summary>
    private void RunTypeJob(Guid id, string assemblyName, string typeName, string parameters, int warnTimeSpan, int errorTimeSpan, Stopwatch stopWatch)
    {
      var instanceExists = false;
      var job = default(IVeldabexJob);

      // first: try to find a matching assembly between already loaded one.
      foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
      {
        try
        {
          // This yields null when the assembly lacks the type or the type does not implement
          // IVeldabexJob. Exceptions, such as a throwing constructor, are swallowed so the search
          // moves on.
          job = assembly.CreateInstance(typeName) as IVeldabexJob;
          if (job != null)
          {
            instanceExists = true;
            log.DebugFormat("Create instance of Job Type {2} from existing assembly {0} (expected in: {1})", assembly.GetName(), assemblyName, typeName);
            break; // found an assembly
          }
        }
        catch
        {
          // continue to next assembly and ignore exception - just try to create instance
        }
      }

      // second: load the referenced assembly by assemblyName and try to create the type
      if (!instanceExists)
      {
        log.WarnFormat("Could not load job {0} from existing assemblies - trying to load by assembly-name: {1}", typeName, assemblyName);
        try
        {
          // A load or creation failure is only logged, so job stays null and falls through to the
          // failure branch below.
          var assemblyByName = Assembly.LoadFrom(assemblyName);
          log.DebugFormat("Assembly ({0}) loaded. FullName ({1})", assemblyName, assemblyByName.FullName);
          job = assemblyByName.CreateInstance(typeName) as IVeldabexJob;
          log.DebugFormat("Create instance ({0}). IsNull ({1})", typeName, job == null);
        }
        catch (Exception e)
        {
          log.Error("Can not load assembly " + assemblyName, e);
        }

        // third: the assembly was loaded into current AppDomain
        log.DebugFormat("Loaded assembly {0} to create Job Type {1}", assemblyName, typeName);
      }

      // there's not a valid instance of the job - no assembly for the job type was found in current AppDomain and the referenced assembly could not be loaded.
      if (job == null)
      {
        var message = string.Format("Unable to create the veldabex job of type {0} provided by assembly {1}", typeName, assemblyName);
        // The failure is stored as -999, and the loaded assembly names are listed at debug level
        // to help trace the missing type.
        SetResult(id, -999, message, parameters, stopWatch);
        log.Error(message);
        log.Debug("Currently loaded assemblies are:");
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
          log.DebugFormat("- {0}", assembly.FullName);
        }
        return;
      }

      try
      {
        job.ErrorTimeSpan = errorTimeSpan;
        job.WarnTimeSpan = warnTimeSpan;
        // Blocks until the job returns, and the job receives the stop event so it can react to a
        // stop request.
        job.Run(parameters, this._processId, _stopEvent);
      }
      finally
      {
        // release resources of job (they can be holding file-streams or ...)
        if (job != null && job is IDisposable)
        {
          ((IDisposable)job).Dispose();
        }
      }
      // Reached only when Run returns normally; an exception skips this and is recorded by the
      // catch in ProcessOne.
      SetResult(id, 0, "Ok.", parameters, stopWatch);
    }

    private void RunExeJob(Guid id, string filename, string parameters, Stopwatch stopWatch)
    {
      var process = new Process();
      try
      {
        ProcessStartInfo processStartInfo = new ProcessStartInfo(filename, parameters);
        // The working directory is the executable's own folder, and shell execution is off, so the
        // filename is started directly as a program.
        processStartInfo.WorkingDirectory = Path.GetDirectoryName(filename);
        processStartInfo.UseShellExecute = false;
        process.StartInfo = processStartInfo;

        process.Start();

        var events = new WaitHandle[2];
        events[0] = _stopEvent;
        // A ManualResetEvent's own handle is replaced with a non-owning wrapper around the process
        // handle, which becomes signalled when the process exits. With ownsHandle false, disposing
        // the wrapper leaves the process handle to Process.
        events[1] = new ManualResetEvent(false);
        events[1].SafeWaitHandle.Dispose();
        events[1].SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(process.Handle, false);

        // Waits with no timeout. If both handles are signalled, WaitAny returns the lowest index,
        // so a stop request wins.
        var i = WaitHandle.WaitAny(events);
        events[1].Dispose();
        if (i == 0) //Event 'Job is stopped' has been set
        {
          process.Kill();
          SetResult(id, -1, "Process was killed.", parameters, stopWatch);
        }
        else
        {
          // Any exit of the process counts as success, because the exit code is never read.
          SetResult(id, 0, "Ok.", parameters, stopWatch);
        }
      }
      finally
      {
        // Releases the process handle whether or not the wait completed.
        process.Dispose();
      }
    }

    public void Dispose()
    {
    }
  }
}
