/*
 * Tests the exchanger export job and the Teams chat member sync job against seeded rows, checking
 * exported rows, chat members and messages caught in a memory log appender. The static constructor
 * attaches that appender once for the class; each test resets the database and clears the log.
 * Every test starts with mandator Alpha, qualification Safety, users 1 to 3 (only user 3 an
 * admin), progress values 90 and 30, script user 3 and the Teams feature.
 */
using System;
using System.Linq;
using System.Threading;
using log4net.Appender;
using Veldabex.Jobs.JobsLib;
using Xunit;

namespace Veldabex.Jobs.Tests
{
  public class ExternalJobsTests
  {
    private const string ExchangerJob = "Veldabex.Jobs.JobsLib.ExchangerWebServiceJob";
    private static readonly MemoryAppender Log = new MemoryAppender();
    private readonly Guid _alpha, _qualification;

    static ExternalJobsTests()
    {
      log4net.LogManager.GetLogger(typeof(ProcessJobs));
      log4net.Config.BasicConfigurator.Configure(Log);
    }

    public ExternalJobsTests()
    {
      TestDb.Reset();
      Log.Clear();
      _alpha = (Guid)TestDb.Table("insert into mandators (name) values ('Alpha') returning id").Rows[0][0];
      _qualification = (Guid)TestDb.Table("insert into qualifications (mandator_id, name) values (@p0, 'Safety') returning id", _alpha).Rows[0][0];
      // ScriptUserId 3 is expected as exported_by in every export row; the progress values 90 and
      // 30 appear as educationTime.
      TestDb.Exec(@"insert into users (id, mandator_id, logon, azure_id, is_admin) values (1, @p0, 'ann', 'az1', false), (2, @p0, 'bob', 'az2', false), (3, @p0, 'cid', 'az3', true);
        insert into user_qualifications values (1, @p1, 90), (2, @p1, 30);
        insert into mandator_settings values (@p0, 'ScriptUserId', '3'), (@p0, 'Features.MSTeams', 'true')", _alpha, _qualification);
    }

    private string Exports()
    {
      // Each export is "codeKey:user:educationTime:exported_by", with -1 for no education time;
      // for example, "Progress:1:90:3".
      return string.Join(" ", TestDb.Table("select codeKey || ':' || user_id || ':' || coalesce(educationTime, -1) || ':' || exported_by from exchanger_exports order by codeKey, user_id").Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
    }

    private bool Logged(string text)
    {
      return Log.GetEvents().Any(e => e.RenderedMessage.Contains(text));
    }

    [Fact]
    public void ExchangerJobExportsTheQualificationsProgressUnlessSimulating()
    {
      TestDb.Exec("insert into mandators (name) values ('Beta'); insert into exchangers (qualification_id, codeKey, isActive) values (@p0, 'Progress', true)", _qualification);

      // With simulate=1, the job only logs the users it would export and writes nothing.
      TestDb.RunJob(ExchangerJob, "simulate=1");
      Assert.Equal("", Exports());
      Assert.True(Logged("would export users 1, 2"));
      Assert.True(Logged("No Exchangers available for the given mandator Beta"));

      var row = TestDb.RunJob(ExchangerJob);
      Assert.Equal(0, row["resultCode"]);
      Assert.Equal("Progress:1:90:3 Progress:2:30:3", Exports());
    }

    [Fact]
    public void OnlyActiveTpmExchangersRunEachAfterTheOtherAndARunningOneIsLeftToItsExecution()
    {
      // Rows are skipped if inactive, of a non-Tpm type, or null-active. The type matches
      // regardless of case, and ExportAllEmployees is marked as already running.
      TestDb.Exec(@"insert into exchangers (qualification_id, codeKey, exchangerType, isActive, is_running) values
        (@p0, 'StartProgress', 'Tpm', false, false), (@p0, 'FinishProgress', 'Other', true, false), (@p0, 'Progress', 'TPM', null, false),
        (@p0, 'ExportAdministrators', 'tpm', true, false), (@p0, 'ExportAdministratorsOrdinaryEmployees', 'Tpm', true, false), (@p0, 'ExportAllEmployees', 'Tpm', true, true)", _qualification);

      TestDb.RunJob(ExchangerJob);

      // ExportAdministrators yields only admin user 3; ExportAdministratorsOrdinaryEmployees
      // yields users 1 and 2; none carry an education time.
      Assert.Equal("ExportAdministrators:3:-1:3 ExportAdministratorsOrdinaryEmployees:1:-1:3 ExportAdministratorsOrdinaryEmployees:2:-1:3", Exports());
      Assert.True(Logged("Exchangers ExportAllEmployees for qualification " + _qualification + " in the mandator Alpha is allready being executed"));
      // A skipped running exchanger keeps its is_running flag.
      Assert.Equal("ExportAllEmployees", TestDb.Table("select string_agg(codeKey, ',') from exchangers where is_running").Rows[0][0]);

      TestDb.Exec("update exchangers set is_running = false");
      TestDb.RunJob(ExchangerJob);
      // Once no longer marked running, ExportAllEmployees exports all three users.
      Assert.Equal(3, TestDb.Table("select * from exchanger_exports where codeKey = 'ExportAllEmployees'").Rows.Count);
    }

    private Guid Chat(Guid mandator, string teamsChatId, string deleted, params string[] members)
    {
      // deleted is an interval back from now; null leaves the chat undeleted. The inserted members
      // are the chat's current Teams members.
      var chat = (Guid)TestDb.Table("insert into chats (mandator_id, teams_chat_id, deleted) values (@p0, @p1, localtimestamp - @p2::interval) returning id", mandator, teamsChatId, deleted).Rows[0][0];
      TestDb.Exec("insert into chat_target_groups values (@p0, @p0); insert into teams_chat_members select @p1, unnest(@p2)", chat, teamsChatId, members);
      return chat;
    }

    private void Member(Guid chat, int user, string added, string removed = null)
    {
      // Added and removed are intervals back from now; a null removed means the membership is
      // still active.
      TestDb.Exec("insert into target_group_members values (@p0, @p1, localtimestamp - @p2::interval, localtimestamp - @p3::interval)", chat, user, added, removed);
    }

    private string Members(string teamsChatId)
    {
      return string.Join(",", TestDb.Table("select azure_id from teams_chat_members where teams_chat_id = @p0 order by 1", teamsChatId).Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
    }

    [Fact]
    public void TeamsJobSyncsTheChatsChangedOrDeletedSinceItsLastSuccessfulRun()
    {
      // The last successful run started an hour ago, so only changes newer than that count.
      TestDb.Exec("insert into jobs (name, typeName, startedAt, finishedAt, resultCode) values ('teams', @p0, localtimestamp - interval '1 hour', localtimestamp, 0)", typeof(MsTeamsChatMemberSynchronisationJob).FullName);
      var off = (Guid)TestDb.Table("insert into mandators (name) values ('Off') returning id").Rows[0][0];
      TestDb.Exec("insert into users (id, mandator_id, azure_id) values (4, @p0, 'az4')", off);
      var chat = Chat(_alpha, "t1", null, "az1", "az2");
      Member(chat, 1, "2 days");
      Member(chat, 2, "2 days", "10 minutes");
      Member(chat, 3, "10 minutes");
      Chat(_alpha, "t2", "10 minutes", "az1");
      // Mandator Off lacks the Teams feature, so its chat keeps az8 despite a new member.
      Member(Chat(off, "t3", null, "az8"), 4, "10 minutes");

      var row = TestDb.RunJob(typeof(MsTeamsChatMemberSynchronisationJob).FullName);

      Assert.Equal(0, row["resultCode"]);
      // User 1 joined before the last run and stays; user 2's removal and user 3's addition are
      // newer and applied.
      Assert.Equal("az1,az3", Members("t1"));
      Assert.Equal("", Members("t2"));
      Assert.Equal("az8", Members("t3"));
    }

    [Fact]
    public void TeamsJobTakesOnlyMembershipChangesSinceTheLastRunAndSaysWhichChatsChanged()
    {
      // The failed run five minutes ago must not move the window; the successful run an hour ago
      // still sets it.
      TestDb.Exec("insert into jobs (name, typeName, startedAt, finishedAt, resultCode) values ('teams', @p0, localtimestamp - interval '1 hour', localtimestamp, 0), ('failed', @p0, localtimestamp - interval '5 minutes', localtimestamp, -1)",
        typeof(MsTeamsChatMemberSynchronisationJob).FullName);
      var off = (Guid)TestDb.Table("insert into mandators (name) values ('Off') returning id").Rows[0][0];
      Member(Chat(_alpha, "old", null, "az9"), 1, "2 hours");
      Member(Chat(_alpha, "same", null, "az1"), 1, "10 minutes");
      var gone = Chat(_alpha, "gone", null, "az1", "az2");
      Member(gone, 1, "3 hours");
      Member(gone, 2, "3 hours", "10 minutes");
      Chat(_alpha, "deletedBefore", "2 hours", "az1");
      // A deleted chat without a Teams id is expected in neither deletion list.
      Chat(_alpha, null, "10 minutes");
      Chat(_alpha, "deleted", "10 minutes", "az1");

      var job = new MsTeamsChatMemberSynchronisationJob();
      job.Run(null, 1, new ManualResetEvent(false));

      Assert.Equal(new[] { off }, job.SkippedMandators);
      Assert.Equal(new[] { _alpha }, job.ProcessedMandators);
      // "same" is updated but unchanged, since az1 is already its member; only "gone" loses user
      // 2.
      Assert.Equal(new[] { "gone", "same" }, job.SuccessfullyUpdatedChats.OrderBy(c => c));
      Assert.Equal(new[] { "gone" }, job.ModifiedChats);
      Assert.Equal(new[] { "deleted" }, job.SuccessfullyDeletedChats);
      Assert.Equal("az1", Members("gone"));
      Assert.Equal("az9", Members("old"));
      Assert.Equal("az1", Members("deletedBefore"));

      job = new MsTeamsChatMemberSynchronisationJob();
      // An early runtime widens the window, so the older membership of "old" and the earlier
      // deletion of "deletedBefore" are processed too.
      job.Run("runtime=2000-01-01", 1, new ManualResetEvent(false));

      Assert.Equal(new[] { "gone", "old", "same" }, job.SuccessfullyUpdatedChats.OrderBy(c => c));
      Assert.Equal(new[] { "old" }, job.ModifiedChats);
      Assert.Equal(new[] { "deleted", "deletedBefore" }, job.SuccessfullyDeletedChats.OrderBy(c => c));
      Assert.Equal("az1", Members("old"));
    }
  }
}
