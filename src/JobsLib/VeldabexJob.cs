using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Reflection;
using Veldabex.BizObjects;
using Veldabex.Core;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using Veldabex.Core.Interfaces;
using System.Timers;

namespace Veldabex.Jobs.JobsLib
{
	/// <summary>
  /// Represents the abstraction of the simple background job
  /// </summary>
  /// 
	public abstract class VeldabexJob : IVeldabexJob
  {
		/// <summary>
		/// log4net instance
		/// </summary>
		protected static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Named loggers let log4net route runtime-limit messages apart from this class's log.
		/// </summary>
		protected static log4net.ILog warnLogger = log4net.LogManager.GetLogger("Veldabex.JobsEngine.TimeSpanWarning");
		protected static log4net.ILog errorLogger = log4net.LogManager.GetLogger("Veldabex.JobsEngine.TimeSpanError");

		int _warnTimeSpan = 0;
		int _errorTimeSpan = 0;

		string _derivedClass = "VeldabexJob";

		Dictionary<string, string> _dicParameters = new Dictionary<string, string>();
		List<Mandator> _mandators = new List<Mandator>();
		protected bool _cancelJob = false;
		int _processId = 0;
		System.Timers.Timer _cancelTimer = null;

		public static readonly string RunTimeParamName = "runtime";
		public static readonly string ForceFailParamName = "forcefail";
		public static readonly string MandatorParamName = "mandator";

		/// <summary>
    /// Job-specific logic implemented by the job implementator 
    /// </summary>
    /// <remarks>
    /// Not implemented in the abstract class - this must be implemented in the derived class
    /// </remarks>
    /// <example>
    /// <code lang="vbnet">
    /// Protected Overrides Sub Run()
    ///    log.Info("Start public tasks cache rebuild within direct database call")
    ///    BOWebPdfCacheControl.RecreateWebCacheDbTasks()
    /// End Sub
    /// </code>
    /// </example>
    protected abstract void Run();

    /// <summary>
    /// Entry point for the job processing module
    /// Performs the job processing - not overridable and only called by the list-driven processing of background jobs
    /// </summary>
    /// <remarks>
    /// Runs the derived (specific) logic after initialization of DB, logging etc.
    /// </remarks>
    /// <param name="parameters">job parameter(s) - string as coded in the job list</param>
    /// <param name="processId">background job id assigned from job database</param>
		/// <param name="stopJob">Evenat object to stop a job.</param>
    public void Run(string parameters, int processId, ManualResetEvent stopJob)
    {
			_derivedClass = this.GetType().Name;
      _processId = processId;
      StopWatch sw = new StopWatch();
      log.InfoFormat("Start processing '{0}' task at: {1}", _derivedClass, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
      string oldSqlConnStr = Database.SqlConnString;
      // Setting stopJob only raises _cancelJob. Run() must poll ExecutionExceeded to stop early.
      // The registration fires at most once and is released after the job returns, so a later stop
      // cannot reach this instance.
      RegisteredWaitHandle stopWait = ThreadPool.RegisterWaitForSingleObject(stopJob, (state, timedOut) => _cancelJob = true, null, Timeout.Infinite, true);
      try
      {
        ParseParameters(parameters);
				Database.SetSqlConnectionStringForTesting(oldSqlConnStr);
				Initialize(_processId, oldSqlConnStr);
        // ErrorTimeSpan is in seconds: 300 gives a 300000 ms timer. Zero or less creates no timer,
        // so the job is never flagged for running too long.
        if (_errorTimeSpan > 0)
        {
          _cancelTimer = new System.Timers.Timer(_errorTimeSpan * 1000);
          _cancelTimer.Elapsed += _cancelTimer_Elapsed;
        }
        if (_cancelTimer != null)
        	_cancelTimer.Start();
        
				Run();

				log.InfoFormat("Stop processing {0} task at: {1}, after: {2}", _derivedClass, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), sw.EndTick());
			}
      catch (Exception ex)
      {
        // Failures from parsing, Initialize or Run end here and are not rethrown.
        // ProcessJobs.RunTypeJob therefore still records result 0 "Ok." for this job.
        log.Error("Caught exception while executing job - job terminated", ex);
      }
      if (_cancelTimer != null)
        _cancelTimer.Stop();
      // Reached after the catch, so the stop registration is released even when the job failed.
      stopWait.Unregister(null);
      if ((_warnTimeSpan > 0) && ((sw.TimeTaken / 1000) >= _warnTimeSpan))
      {
        warnLogger.WarnFormat("Processing JobsEngine logic '{0}' took {1} seconds more than the Warning defined runtime limitation of {2} seconds"
          , _derivedClass, sw.EndTick(), _warnTimeSpan.ToString());
      }
    }

    private void _cancelTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      // Disabling the timer makes it fire only once. Cancellation is cooperative: the job goes on
      // unless it checks ExecutionExceeded.
      _cancelTimer.Enabled = false;
      _cancelJob = true;
      errorLogger.WarnFormat("Exceeded processing JobsEngine logic '{0}' due of reaching the defined error timespan '{1}' seconds. Joblogic was aborted if implemented!", _derivedClass, _errorTimeSpan.ToString());
    }

    /// <summary>
    /// "Mandator = X; RunTime=..." gives the keys "mandator" and "runtime". Values are trimmed but
    /// keep their case. An entry without exactly one '=' is dropped, and a repeated key keeps its
    /// last value.
    /// </summary>
    private void ParseParameters(string parameters)
    {
      if (!string.IsNullOrEmpty(parameters))
      {
        foreach (string param in parameters.Split(';'))
        {
          string[] paramTokens = param.Split('=');
          if (paramTokens.Length == 2)
          {
            _dicParameters[paramTokens[0].Trim().ToLower()] = paramTokens[1].Trim();
          }
        }
      }
    }

    protected Dictionary<string, string> Parameters
    {
      get { return _dicParameters; }
    }

    protected List<Mandator> Mandators
    {
      get { return _mandators; }
    }

    private bool _runTimeChecked = false;
    private DateTimeOffset? _runTime = null;
    protected DateTimeOffset? RunTime
    {
      get
      {
        // Parsed once and cached. An unparsable value logs a single warning and then reads as
        // null, the same as an absent parameter.
        if (_runTimeChecked == false)
        {
          _runTimeChecked = true;
          if (this.Parameters.ContainsKey(RunTimeParamName))
          {
						DateTimeOffset dtOffset;
            if (DateTimeOffset.TryParse(this.Parameters[RunTimeParamName], out dtOffset))
            {
              _runTime = dtOffset;
            }
            else
            {
              log.WarnFormat("Failed to parse DateTimeOffset from RunTime parameter value '{0}'", this.Parameters[RunTimeParamName]);
            }
          }
        }
        return _runTime;
      }
    }

    private string _forceFail = null;
    protected string ForceFail
    {
      get
      {
        // Null means not read yet. An absent parameter is cached as an empty string.
        if (_forceFail == null)
        {
          if (!this.Parameters.ContainsKey(ForceFailParamName))
            _forceFail = "";
          else
            _forceFail = this.Parameters[ForceFailParamName];
        }
        return _forceFail;
      }
    }

    protected virtual void Initialize(int processId, string connectionString)
    {
      _mandators = (from row in GetMandators().AsEnumerable()
                    select BOMandator.GetMandator(DbUtil.GetColumnValue<Guid>(row, BOMandator.Columns.Id))).ToList();
    }

    public int WarnTimeSpan
    {
      get { return _warnTimeSpan; }
      set { _warnTimeSpan = value; }
    }

    public int ErrorTimeSpan
    {
      get { return _errorTimeSpan; }
      set { _errorTimeSpan = value; }
    }
    /// <summary>
    /// Returns true if the execution time of this job exceeds its limit or the job is stopped, else false
    /// </summary>
    public bool ExecutionExceeded
    {
      get { return _cancelJob; }
    }
    #region Mandator from parameters
    bool _parameterMandatorChecked = false;
    Mandator _parameterMandator = null;
    /// <summary>
    /// Return the Mandator object initialised from the optional 'mandator' parameter string if present. Null if no Mandator has been passed via that parameter.
    /// </summary>
    protected Mandator ParameterMandator
    {
      get
      {
        if (_parameterMandatorChecked == false)
        {
          _parameterMandatorChecked = true;
          if (Parameters.ContainsKey(MandatorParamName))
          {
            // MandatorId parameter exists, get mandator for that Id and make him the sole mandator
            Guid mandatorId = BOMandator.MandantId(Parameters[MandatorParamName]);
            // An empty id leaves ParameterMandator null. It is cached as checked, so GetMandators
            // then keeps every active mandator.
            if (mandatorId != Guid.Empty)
            {
              _parameterMandator = BOMandator.GetMandator(mandatorId);
            }
          }
        }
        return _parameterMandator;
      }
    }


    protected DataTable GetMandators()
    {
      DataTable retval = null;

      try
      {
        retval = BOMandator.GetActiveMandators();

        if (ParameterMandator != null)
        {
          // Delete only marks unchanged rows, so the enumeration is not disturbed. AcceptChanges
          // then removes them, leaving only the mandator whose name matches, compared
          // case-insensitively in the current culture.
          foreach (DataRow row in retval.AsEnumerable().Where(r => r["name"].ToString().Equals(ParameterMandator.Name, StringComparison.CurrentCultureIgnoreCase) == false))
          {
            row.Delete();
          }
          retval.AcceptChanges();
        }
      }
      catch (System.TypeInitializationException ex)
      {
        // Only the inner exception's message survives; its type and stack trace are dropped.
        throw new ApplicationException(ex.InnerException.Message);
      }
      return retval;
    }

    #endregion
  }
}
