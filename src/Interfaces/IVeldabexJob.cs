using System.Threading;

namespace Veldabex.Core.Interfaces
{
  /// <summary>
  /// A job that the job runner creates by its type name and runs.
  /// </summary>
  public interface IVeldabexJob
  {
    /// <summary>
    /// AppointmentsEmailJob checks stopJob between mails and returns once it is signalled.
    /// </summary>
    void Run(string parameters, int processId, ManualResetEvent stopJob);

    int WarnTimeSpan { get; set; }

    int ErrorTimeSpan { get; set; }
  }

  public enum JobType
  {
    TypeJob = 0,
    ExeJob = 1
  }
}
