/*
 * Minimal job whose run does nothing except write one info log message.
 */
using log4net;
using Veldabex.Jobs.JobsLib;

namespace Veldabex.Jobs
{
  public class TestJob : VeldabexJob
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(TestJob));

    protected override void Run()
    {
      log.Info("Wow, I'm running");
    }
  }
}
