// Stand-in for the platform's maintenance business objects and TAS test sessions over sql/50_maintenance.sql; Azure's directory can't be had,
// so AzureManager reads the directory's users for an app id from the stand-in table azure_directory_users.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using log4net;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
  public static partial class BOMandator
  {
    public static class WebMethods
    {
      public static Dictionary<Guid, string> DeleteAllOldMandators()
      {
        return Sql.Table("delete from mandators where delete_requested returning id, name").AsEnumerable().ToDictionary(r => (Guid)r["id"], r => (string)r["name"]);
      }
    }
  }

  internal static class Retention
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(Retention));

    internal static void Run(Mandator mandator, string settingKey, string what, string sql)
    {
      int count = Sql.Run(sql.Replace("@older", "< localtimestamp - make_interval(days => @p1::int)"), mandator.Id, mandator.GetSetting(settingKey));
      log.InfoFormat("{0}: {1} {2}", mandator.Name, count, what);
    }
  }

  public static class BOStatusMaintenance
  {
    public static void PreDeleteStatuses(Mandator mandator)
    {
      Retention.Run(mandator, "StatusHistoryRetentionDays", "status history entries marked deleted",
        "update user_status_history h set marked_deleted = true from users u where u.id = h.user_id and u.mandator_id = @p0 and not h.marked_deleted and h.changed @older");
    }

    public static void PhysicallyDeleteStatuses(Mandator mandator)
    {
      int count = Sql.Run("delete from user_status_history h using users u where u.id = h.user_id and u.mandator_id = @p0 and h.marked_deleted", mandator.Id);
      LogManager.GetLogger(typeof(BOStatusMaintenance)).InfoFormat("{0}: {1} status history entries deleted", mandator.Name, count);
    }
  }

  public static class BOLogDataMaintenance
  {
    public static void DeleteLoginData(Mandator mandator)
    {
      Retention.Run(mandator, "LoginDataRetentionDays", "login log entries deleted", "delete from login_log where mandator_id = @p0 and created @older");
    }

    public static void DeleteActionLogData(Mandator mandator)
    {
      Retention.Run(mandator, "ActionLogRetentionDays", "action log entries deleted", "delete from action_log where mandator_id = @p0 and created @older");
    }
  }

  public static class BOTargetGroup
  {
    public static void ExecuteJobTargetGroupAssignmentRules(Guid mandatorId)
    {
      Sql.Run(@"with matches as (select g.id as target_group_id, u.id as user_id from target_groups g join users u on u.mandator_id = g.mandator_id
          where g.mandator_id = @p0 and exists (select 1 from target_group_rules r where r.target_group_id = g.id)
            and not exists (select 1 from target_group_rules r where r.target_group_id = g.id and not coalesce(to_jsonb(u) ->> lower(r.attribute) ilike r.pattern, false))),
        left_groups as (update target_group_members t set removed = localtimestamp from target_groups g where g.id = t.target_group_id and g.mandator_id = @p0 and t.removed is null
          and exists (select 1 from target_group_rules r where r.target_group_id = g.id)
          and not exists (select 1 from matches m where m.target_group_id = t.target_group_id and m.user_id = t.user_id))
        insert into target_group_members (target_group_id, user_id) select * from matches m
          where not exists (select 1 from target_group_members t where t.target_group_id = m.target_group_id and t.user_id = m.user_id and t.removed is null)", mandatorId);
    }
  }

  public class BOConfiguration
  {
    public static BOConfiguration Instance { get; } = new BOConfiguration();

    public string GetConfiguration(string key, Guid mandatorId)
    {
      return (string)Sql.Scalar("select value from configuration where key = @p1 and (mandator_id = @p0 or mandator_id is null) order by mandator_id nulls last limit 1", mandatorId, key);
    }
  }
}

namespace Veldabex.BizObjects.ResignedUsers
{
  public static class BOResignedUsersMaintenance
  {
    public static void DeleteResignedUsers(Mandator mandator)
    {
      Retention.Run(mandator, "ResignedUsersRetentionDays", "resigned users deleted", "delete from users where mandator_id = @p0 and resigned_date @older");
    }
  }
}

namespace Veldabex.BizObjects.MsTeams.SyncUsers
{
  public static class AzureManager
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(AzureManager));

    public static void SyncUsers(Guid mandatorId, string appId)
    {
      int updated = Sql.Run(@"update users u set firstname = d.firstname, lastname = d.lastname, email = d.email, azure_id = d.azure_id from azure_directory_users d
        where d.app_id = @p1 and u.mandator_id = @p0 and lower(u.logon) = lower(d.logon) and (u.firstname, u.lastname, u.email, u.azure_id) is distinct from (d.firstname, d.lastname, d.email, d.azure_id)", mandatorId, appId);
      int created = Sql.Run(@"insert into users (id, mandator_id, logon, firstname, lastname, email, azure_id)
        select (select coalesce(max(id), 0) from users) + row_number() over (order by d.logon), @p0, d.logon, d.firstname, d.lastname, d.email, d.azure_id from azure_directory_users d
        where d.app_id = @p1 and not exists (select 1 from users u where u.mandator_id = @p0 and lower(u.logon) = lower(d.logon))", mandatorId, appId);
      log.InfoFormat("Azure app {0}: {1} users created, {2} updated", appId, created, updated);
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
      return Sql.Run("delete from test_sessions s where state = 0 and started < localtimestamp - interval '1 day' and not exists (select 1 from test_session_answers a where a.test_session_id = s.id)");
    }

    public DataTable GetOldOpenTestSessions(int days)
    {
      return Sql.Table("select id from test_sessions where state = 0 and started < localtimestamp - make_interval(days => @p0)", days);
    }

    public DataTable GetClosedTestSessionsWithoutStats()
    {
      return Sql.Table("select id from test_sessions where state > 0 and stats_created is null");
    }

    public DataTable GetStatsTestSessionsWithMissingQuestionStats()
    {
      return Sql.Table(@"select id from test_sessions s where stats_created is not null and exists (select 1 from test_session_answers a where a.test_session_id = s.id
        and not exists (select 1 from test_question_stats q where q.test_session_id = a.test_session_id and q.question_id = a.question_id))");
    }

    public TestSession GetTestSession(Guid id, SerializeOptions options)
    {
      var row = Sql.Row("select id, state from test_sessions where id = @p0", id);
      return row == null ? null : new TestSession { Id = id, State = (TestSession.TestSessionState)(int)row["state"] };
    }

    public void SaveTestSessionStatistics(TestSession testSession)
    {
      Sql.Run(@"update test_sessions s set points = coalesce(a.points, 0), max_points = coalesce(a.max_points, 0), stats_created = localtimestamp
        from (select sum(points)::int as points, sum(max_points)::int as max_points from test_session_answers where test_session_id = @p0) a where s.id = @p0", testSession.Id);
      SaveMissingTestSessionStatistics(testSession);
    }

    public void SaveTestSession(TestSession testSession, SerializeOptions options)
    {
      Sql.Run("update test_sessions set state = @p1 where id = @p0", testSession.Id, (int)testSession.State);
    }

    public void SaveMissingTestSessionStatistics(TestSession testSession)
    {
      Sql.Run(@"insert into test_question_stats select a.test_session_id, a.question_id, a.points, a.max_points from test_session_answers a
        where a.test_session_id = @p0 and not exists (select 1 from test_question_stats q where q.test_session_id = a.test_session_id and q.question_id = a.question_id)", testSession.Id);
    }
  }
}

namespace Veldabex.BizObjects.Tas.Logic
{
  internal class TasLogic
  {
  }
}
