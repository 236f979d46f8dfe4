// Stand-in for the Veldabex maintenance business objects (mandator deletion, status/log/user cleanup, target groups, Azure sync, TAS test sessions).
using System;
using System.Collections.Generic;
using System.Data;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects
{
  public static partial class BOMandator
  {
    public static class WebMethods
    {
      public static Dictionary<Guid, string> DeleteAllOldMandators()
      {
        throw new NotImplementedException();
      }
    }
  }

  public static class BOStatusMaintenance
  {
    public static void PreDeleteStatuses(Mandator mandator)
    {
      throw new NotImplementedException();
    }

    public static void PhysicallyDeleteStatuses(Mandator mandator)
    {
      throw new NotImplementedException();
    }
  }

  public static class BOLogDataMaintenance
  {
    public static void DeleteLoginData(Mandator mandator)
    {
      throw new NotImplementedException();
    }

    public static void DeleteActionLogData(Mandator mandator)
    {
      throw new NotImplementedException();
    }
  }

  public static class BOTargetGroup
  {
    public static void ExecuteJobTargetGroupAssignmentRules(Guid mandatorId)
    {
      throw new NotImplementedException();
    }
  }

  public class BOConfiguration
  {
    public static BOConfiguration Instance { get; } = new BOConfiguration();

    public string GetConfiguration(string key, Guid mandatorId)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.ResignedUsers
{
  public static class BOResignedUsersMaintenance
  {
    public static void DeleteResignedUsers(Mandator mandator)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.MsTeams.SyncUsers
{
  public static class AzureManager
  {
    public static void SyncUsers(Guid mandatorId, string appId)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.Tas
{
  public interface IDataLayer
  {
  }

  public enum SerializeOptions
  {
    Default
  }
}

namespace Veldabex.BizObjects.Tas.Tests
{
  public class TestSession
  {
    public enum TestSessionState
    {
      tssOpen,
      tssClosing,
      tssClosed
    }

    public Guid Id { get; set; }
    public TestSessionState State { get; set; }
  }
}

namespace Veldabex.BizObjects.Tas.DataLayers
{
  public partial class DataLayerDb : IDataLayer
  {
    public int DeleteUnusedTestSessionsPhysical()
    {
      throw new NotImplementedException();
    }

    public DataTable GetOldOpenTestSessions(int days)
    {
      throw new NotImplementedException();
    }

    public DataTable GetClosedTestSessionsWithoutStats()
    {
      throw new NotImplementedException();
    }

    public DataTable GetStatsTestSessionsWithMissingQuestionStats()
    {
      throw new NotImplementedException();
    }

    public TestSession GetTestSession(Guid id, SerializeOptions options)
    {
      throw new NotImplementedException();
    }

    public void SaveTestSessionStatistics(TestSession testSession)
    {
      throw new NotImplementedException();
    }

    public void SaveTestSession(TestSession testSession, SerializeOptions options)
    {
      throw new NotImplementedException();
    }

    public void SaveMissingTestSessionStatistics(TestSession testSession)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.Tas.Logic
{
  internal class TasLogic
  {
  }
}
