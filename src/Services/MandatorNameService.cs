namespace Veldabex.Jobs.Services
{
  class MandatorNameService
  {
    /// <summary>
    /// Returns a phrase for log messages naming one mandator, or all mandators.
    /// </summary>
    internal static string CreateLogName(string mandatorName)
    {
      // no mandator is set: return default string for 'all' mandators.
      if (string.IsNullOrEmpty(mandatorName))
      {
        return "all mandators";
      }

      return $"mandator '{mandatorName}'";
    }

  }
}
