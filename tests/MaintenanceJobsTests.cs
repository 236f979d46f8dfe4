/*
 * Runs the maintenance jobs, one per test, on seeded rows and checks which rows survive. The
 * messages the jobs log are read through a log4net MemoryAppender. Col flattens the first column
 * of a query into a comma list, so a whole table state fits in one assert. Run fails the test
 * unless the job ends with result code 0. Each test starts from a rebuilt database and an emptied
 * log.
 */
using System;
using System.Linq;
using log4net.Appender;
using Xunit;

namespace Veldabex.Jobs.Tests
{
  public class MaintenanceJobsTests
  {
    /// <summary>
    /// The appender is attached once, through the field initializer. The constructor only clears
    /// its events, so each test sees just its own messages.
    /// </summary>
    private static readonly MemoryAppender Log = Configure();

    private static MemoryAppender Configure()
    {
      var appender = new MemoryAppender();
      log4net.Config.BasicConfigurator.Configure(appender);
      return appender;
    }

    public MaintenanceJobsTests()
    {
      TestDb.Reset();
      Log.Clear();
    }

    private static string Col(string sql)
    {
      // Joins the first column of every row with commas; a query without rows gives an empty
      // string.
      return string.Join(",", TestDb.Table(sql).Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
    }

    private static void Run(string job)
    {
      Assert.Equal(0, TestDb.RunJob("Veldabex.Jobs.JobsLib." + job)["resultCode"]);
    }

    private static bool Logged(string message)
    {
      // Compares the whole rendered message, so the text has to match exactly.
      return Log.GetEvents().Any(e => e.RenderedMessage == message);
    }

    [Fact]
    public void DeleteMandatorJobDeletesTheMarkedMandatorWithItsUsers()
    {
      // User ids follow name order: Alpha gets 1, Beta 2 and Gamma 3. Deleting Beta must therefore
      // leave users 1 and 3.
      TestDb.Exec(@"insert into mandators (name, delete_requested) values ('Alpha', false), ('Beta', true), ('Gamma', false);
        insert into users (id, mandator_id) select row_number() over (order by name), id from mandators");
      var beta = TestDb.Table("select id from mandators where name = 'Beta'").Rows[0][0];

      Run("DeleteMandatorJob");
      Assert.Equal("Alpha,Gamma", Col("select name from mandators order by name"));
      Assert.Equal("1,3", Col("select id from users order by id"));
      Assert.True(Logged($"Mandator Beta with internal GUID {beta} has been deleted"));

      // The second run finds no marked mandator and only logs that fact.
      Run("DeleteMandatorJob");
      Assert.True(Logged("No Mandators found which must be deleted"));
    }

    [Fact]
    public void HistoryLogsAndResignedUsersPastTheMandatorsRetentionAreDeleted()
    {
      // Every age sits one hour either side of its limit. The limit is 30 days for each setting,
      // except 10 days for Main's action log, and Broken carries a non-numeric login data value.
      TestDb.Exec(@"insert into mandators (name) values ('Broken'), ('Main');
        insert into mandator_settings values (null, 'StatusHistoryRetentionDays', '30'), (null, 'LoginDataRetentionDays', '30'), (null, 'ActionLogRetentionDays', '30'),
          (null, 'ResignedUsersRetentionDays', '30'), ((select id from mandators where name = 'Main'), 'ActionLogRetentionDays', '10'),
          ((select id from mandators where name = 'Broken'), 'LoginDataRetentionDays', 'x');
        insert into users (id, mandator_id, resigned_date) select v.id, m.id, localtimestamp - v.ago::interval from mandators m,
          (values (1, 'Main', null), (2, 'Main', '30 days 1 hour'), (3, 'Main', '29 days 23 hours'), (4, 'Broken', '100 days')) v(id, mandator, ago) where m.name = v.mandator;
        insert into user_status_history (user_id, status, changed) values (1, 31, localtimestamp - interval '30 days 1 hour'), (1, 29, localtimestamp - interval '29 days 23 hours');
        insert into login_log select m.id, v.days, localtimestamp - v.ago::interval from mandators m,
          (values ('Main', 31, '30 days 1 hour'), ('Main', 29, '29 days 23 hours'), ('Broken', 100, '100 days')) v(mandator, days, ago) where m.name = v.mandator;
        insert into action_log select id, null, v.action, localtimestamp - v.ago::interval from mandators,
          (values ('11', '10 days 1 hour'), ('9', '9 days 23 hours')) v(action, ago) where name = 'Main'");

      Run("DeleteUserStatusHistoryJob");
      Assert.Equal("29", Col("select status from user_status_history"));

      // Main's 31-day login row is deleted and its 29-day row stays. Broken's 100-day row also
      // stays, so its unreadable setting leaves that mandator's login data alone. Its resigned
      // user 4 is still removed under the global 30 days.
      Run("DeleteUsersAndLogDataJob");
      Assert.Equal("29,100", Col("select user_id from login_log order by 1"));
      Assert.Equal("9", Col("select action from action_log"));
      // User 1 never resigned, and user 3 resigned just under 30 days ago.
      Assert.Equal("1,3", Col("select id from users order by id"));
    }

    [Fact]
    public void UsersJoinTheGroupsWhoseRulesAllMatchAndLeaveTheOthers()
    {
      // The email pattern is written in upper case but has to match lower-case addresses, so the
      // expected members show that the match ignores case.
      TestDb.Exec(@"insert into mandators (name) values ('One'), ('Two');
        insert into users (id, mandator_id, email, language_id) select v.id, m.id, v.email, v.lang from mandators m,
          (values (1, 'One', 'anna@sales.example', 1031), (2, 'One', 'bob@sales.example', 1033), (3, 'One', 'carl@it.example', 1031), (4, 'Two', 'dora@sales.example', 1031))
          v(id, mandator, email, lang) where m.name = v.mandator;
        insert into target_groups (mandator_id, name) select m.id, v.name from mandators m, (values ('One', 'sales'), ('One', 'manual'), ('Two', 'other')) v(mandator, name) where m.name = v.mandator;
        insert into target_group_rules select id, 'Email', '%@SALES.example' from target_groups where name in ('sales', 'other');
        insert into target_group_rules select id, 'language_id', '1031' from target_groups where name = 'sales';
        insert into target_group_members (target_group_id, user_id) select id, 3 from target_groups where name in ('sales', 'manual')");

      Run("TargetGroupAssignmentJob");
      // The sales group needs both rules. User 1 matches both, user 2 fails the language rule, and
      // existing member 3 matches neither, so it is marked as left rather than deleted. The manual
      // group has no rules and keeps member 3. The other group takes only user 4, from its own
      // mandator.
      Assert.Equal("manual:3:,other:4:,sales:1:,sales:3:left", Col(@"select g.name || ':' || t.user_id || ':' || case when removed is not null then 'left' else '' end
        from target_group_members t join target_groups g on g.id = t.target_group_id order by 1"));
      // Expects the rules table to have been analyzed by the time the job ends.
      Assert.Equal(1, TestDb.Table("select 1 from pg_stat_user_tables where relname = 'target_group_rules' and last_analyze is not null").Rows.Count);
    }

    [Fact]
    public void TestSessionsAreRemovedClosedAfter30DaysAndGetTheirStatistics()
    {
      // The open sessions are 23 hours, 25 hours, just under 30 days and just over 30 days old.
      // The sessions of users 4 and 5 are already in state 2, and user 5's is scored and has
      // statistics.
      TestDb.Exec(@"insert into test_sessions (user_id, state, started, points, max_points, stats_created) values
          (1, 0, localtimestamp - interval '25 hours', null, null, null), (2, 0, localtimestamp - interval '30 days 1 hour', null, null, null),
          (3, 0, localtimestamp - interval '29 days 23 hours', null, null, null), (4, 2, localtimestamp, null, null, null),
          (5, 2, localtimestamp, 7, 9, localtimestamp), (6, 0, localtimestamp - interval '23 hours', null, null, null);
        insert into test_session_answers select id, gen_random_uuid(), user_id, 2 * user_id from test_sessions, generate_series(1, 2) where user_id between 2 and 5;
        insert into test_question_stats select a.* from test_session_answers a join test_sessions s on s.id = a.test_session_id where s.user_id = 5 limit 1");

      Run("TestSessionsMaintenanceJob");
      // concat turns a null score into an empty string. Expected: the 25-hour-old session is
      // removed, the one past 30 days is closed to state 1 and scored, and user 4 is scored from
      // its answers; users 3, 5 and 6 keep their state.
      Assert.Equal("2:1:4/8,3:0:,4:2:8/16,5:2:7/9,6:0:", Col("select user_id || ':' || state || ':' || concat(points || '/' || max_points) from test_sessions order by user_id"));
      // Users 2, 4 and 5 each end with two statistics rows.
      Assert.Equal("2:2,4:2,5:2", Col("select s.user_id || ':' || count(*) from test_question_stats q join test_sessions s on s.id = q.test_session_id group by s.user_id order by 1"));
      Assert.True(Logged("Removed 1, Closed 1"));
      Assert.True(Logged("Generated 2"));
    }

    [Fact]
    public void AzureSyncCreatesAndUpdatesTheDirectoryUsersOfConfiguredMandatorsOnly()
    {
      // Only Synced has an AzureSyncAppId, and only the app-1 directory entries belong to it.
      TestDb.Exec(@"insert into mandators (name) values ('Plain'), ('Synced');
        insert into configuration select id, 'AzureSyncAppId', 'app-1' from mandators where name = 'Synced';
        insert into azure_directory_users values ('app-1', 'a1', 'anna@x', 'Anna', 'New', 'anna@x'), ('app-1', 'b1', 'Bob@x', 'Bob', 'Changed', 'bob@x'), ('app-2', 'c1', 'carl@x', 'Carl', 'Other', 'carl@x');
        insert into users (id, mandator_id, logon, lastname) select v.id, m.id, v.logon, v.lastname from mandators m,
          (values (1, 'Synced', 'bob@x', 'Old'), (2, 'Synced', 'dora@x', 'Kept'), (3, 'Plain', 'anna@x', 'Untouched')) v(id, mandator, logon, lastname) where m.name = v.mandator");

      Run("AzureUsersSyncJob");
      // Directory user b1 updates existing user 1 with its last name and azure_id, and a1 becomes
      // new user 4. User 2 has no directory entry and keeps its data. Plain's user 3 is untouched,
      // although it shares a1's logon.
      Assert.Equal("1:Synced:bob@x:Changed:b1,2:Synced:dora@x:Kept:,3:Plain:anna@x:Untouched:,4:Synced:anna@x:New:a1",
        Col("select concat_ws(':', u.id, m.name, u.logon, u.lastname, coalesce(u.azure_id, '')) from users u join mandators m on m.id = u.mandator_id order by u.id"));
    }
  }
}
