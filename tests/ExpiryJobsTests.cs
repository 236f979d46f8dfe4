/*
 * Tests the certification expiry, year-reset, calendar-yearly and recertification-cache jobs by
 * seeding tables directly and running each job through TestDb with a fixed runtime parameter.
 * Helpers insert mandators with settings, users, mail templates and arbitrary rows. Most tests run
 * a job twice, or several times for the same date, and then check from the mails table and status
 * columns that each alert goes out only once.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Xunit;

namespace Veldabex.Jobs.Tests
{
  public class ExpiryJobsTests
  {
    private const string Jobs = "Veldabex.Jobs.JobsLib.";
    private readonly Guid _alpha;

    public ExpiryJobsTests()
    {
      TestDb.Reset();
      _alpha = Mandator("Alpha", "Features.Recertification=true");
    }

    private static Guid Mandator(string name, params string[] settings)
    {
      // Insert returns the first column of the inserted row, which for mandators is its Guid id.
      var id = (Guid)Insert("mandators", "name", name);
      foreach (var setting in settings)
      {
        // Each setting is "key=value" split on '='; a setting without '=' throws, and anything
        // after a second '=' is dropped.
        TestDb.Exec("insert into mandator_settings values (@p0, @p1, @p2)", id, setting.Split('=')[0], setting.Split('=')[1]);
      }
      return id;
    }

    private static object Insert(string table, string columns, params object[] values)
    {
      // Parameters are numbered @p0 upward in the order of the values, and "returning *" lets
      // callers take the first column as the new row's key.
      return TestDb.Table(string.Format("insert into {0} ({1}) values ({2}) returning *", table, columns, string.Join(", ", values.Select((v, i) => "@p" + i))), values).Rows[0][0];
    }

    private static void Users(Guid mandator, params int[] ids)
    {
      // Each user id gets lastname "L" + id and email "u" + id + "@x"; for example, id 3 gives L3
      // and u3@x, which the mail assertions match.
      TestDb.Exec("insert into users (id, mandator_id, lastname, email) select id, @p0, 'L' || id, 'u' || id || '@x' from unnest(@p1) id", mandator, ids);
    }

    private static void Templates(params string[] keys)
    {
      // The cast makes the array a single parameter for unnest instead of spreading it over
      // params. Subject equals the key, and the body holds the placeholders the jobs fill in.
      TestDb.Exec("insert into mail_templates (codekey, subject, body) select k, k, '{name}{expDate}{itemName}' from unnest(@p0) k", (object)keys);
    }

    private static string[] Mails()
    {
      // Each entry is "codekey recipient", ordered by creation time and then by codekey and
      // recipient.
      return TestDb.Table("select codekey || ' ' || mailTo from mails order by created, codekey, mailTo").AsEnumerable().Select(r => r[0].ToString()).ToArray();
    }

    private static object Column(string sql, params object[] args)
    {
      return TestDb.Table(sql, args).Rows[0][0];
    }

    [Fact]
    public void ModuleItemExpirationJobExpiresARunOutCertificationWithItsMail()
    {
      Templates("ModuleItemStatusOverride.OverrideAlert.eLearning");
      Users(_alpha, 1);
      var item = Insert("items", "mandator_id, titleForLearners, certificationType, certificationMonths", _alpha, "Safety", 1, 12);
      // Certified 2024-01-10 for 12 months gives expiry 2025-01-10, which is before the runtime of
      // 2025-02-01.
      Insert("user_items", "user_id, item_id, status, certifiedDate", 1, item, 2, new DateTime(2024, 1, 10));

      Assert.Equal(0, TestDb.RunJob(Jobs + "ModuleItemExpirationJob", "runtime=2025-02-01")["resultCode"]);

      Assert.Equal(new[] { "ModuleItemStatusOverride.OverrideAlert.eLearning u1@x" }, Mails());
      var row = TestDb.Table("select status, overrideDate from user_items").Rows[0];
      Assert.Equal(0, row["status"]);
      // The override date is the computed expiry date, not the runtime.
      Assert.Equal(new DateTime(2025, 1, 10), row["overrideDate"]);
      Assert.Contains("Safety", Column("select body from mails").ToString());
    }

    [Fact]
    public void AlertsFollowTheAlertPeriodsOnceEachExceptForExcludedUsersAndMandatorsWithoutTheFeature()
    {
      var beta = Mandator("Beta");
      Templates("ModuleItemStatusOverride.OverrideAlert.eLearning", "ModuleItemStatusOverride.FinalAlert.eLearning");
      Insert("mail_templates", "codekey, subject, body", "Requalification.Notification", "", "{requalificationDate}");
      var variant = Insert("mail_templates", "codekey, subject, body", "Alpha.FirstReminder", "first", "first");
      Users(_alpha, 1, 2, 3, 4);
      Users(beta, 5);
      // Alpha item: 12-month certification, first alert 60 days and final alert 14 days before
      // expiry, with a variant template for the first reminder. Beta lacks
      // Features.Recertification.
      var item = Insert("items", "mandator_id, certificationType, certificationMonths, firstAlertDays, finalAlertDays, firstReminderVariantTemplate_id", _alpha, 1, 12, 60, 14, variant);
      var betaItem = Insert("items", "mandator_id, certificationType, certificationMonths", beta, 1, 12);
      var qualification = Insert("qualifications", "mandator_id, name", _alpha, "Q");
      var requalified = Insert("items", "mandator_id, qualification_id, requalificationMonths", _alpha, qualification, 12);
      // Expiries from these dates at the 2025-02-01 runtime: user 1 on 2025-01-10 is already past;
      // user 2 on 2025-02-10 is 9 days out, so it is in the final window; user 3 on 2025-03-20 is
      // 47 days out, so it is in the first window. User 4 is excluded from alerts, and user 5
      // belongs to Beta.
      TestDb.Exec(@"insert into user_items (user_id, item_id, status, certifiedDate, excludeFromAlert) values
        (1, @p0, 2, '2024-01-10', false), (2, @p0, 2, '2024-02-10', false), (3, @p0, 2, '2024-03-20', false), (4, @p0, 2, '2024-01-05', true), (5, @p1, 2, '2024-01-01', false);
        insert into user_items (user_id, item_id, lastScoreDate) values (1, @p2, '2024-01-01'), (2, @p2, '2024-06-01')", item, betaItem, requalified);

      TestDb.RunJob(Jobs + "ModuleItemExpirationJob", "runtime=2025-02-01");
      // The second identical run must add no mails.
      TestDb.RunJob(Jobs + "ModuleItemExpirationJob", "runtime=2025-02-01");

      Assert.Equal(new[] { "Alpha.FirstReminder u3@x", "ModuleItemStatusOverride.FinalAlert.eLearning u2@x", "ModuleItemStatusOverride.OverrideAlert.eLearning u1@x", "Requalification.Notification u1@x" },
        Mails().OrderBy(m => m));
      // Requalification date is lastScoreDate plus 12 months; for user 1, 2024-01-01 gives
      // 01.01.2025, which has passed. For user 2, 2024-06-01 gives 2025-06-01, which has not.
      Assert.Equal("01.01.2025", Column("select body from mails where codekey = 'Requalification.Notification'"));
      // User 4 is expired to status 0 without a mail, while Beta's user 5 keeps status 2.
      Assert.Equal(new object[] { 0, 2, 2, 0, 2 }, TestDb.Table("select status from user_items where certifiedDate is not null order by user_id").AsEnumerable().Select(r => r[0]));
      Assert.Equal(new object[] { true, false }, TestDb.Table("select readyForNewScore from user_items where lastScoreDate is not null order by user_id").AsEnumerable().Select(r => r[0]));
    }

    [Fact]
    public void AssignmentStepsFollowTheModulesAndTellOfNewRecertificationItems()
    {
      Templates("Learner.Re-Zertifizierung.Main.User.eLearning");
      Users(_alpha, 1);
      var module = Insert("modules", "mandator_id, title", _alpha, "M");
      var kept = Insert("items", "mandator_id", _alpha);
      var added = Insert("items", "mandator_id, title, certificationType, certificationMonths", _alpha, "Recert", 1, 12);
      var dropped = Insert("items", "mandator_id", _alpha);
      // User 1 holds kept twice and dropped once, while the module lists kept and added; dropped
      // is not in the module.
      TestDb.Exec("insert into module_items (module_id, item_id) values (@p0, @p1), (@p0, @p2); insert into user_items (user_id, item_id, module_id) values (1, @p1, @p0), (1, @p1, @p0), (1, @p3, @p0)",
        module, kept, added, dropped);

      TestDb.RunJob(Jobs + "ModuleItemExpirationJob", "runtime=2025-02-01");
      TestDb.RunJob(Jobs + "ModuleItemExpirationJob", "runtime=2025-02-01");

      // After the runs, the duplicate and the item outside the module are gone, and added has been
      // assigned once.
      Assert.Equal(new[] { kept, added }.OrderBy(g => g), TestDb.Table("select item_id from user_items").AsEnumerable().Select(r => r[0]).OrderBy(g => g));
      Assert.Equal(new[] { "Learner.Re-Zertifizierung.Main.User.eLearning u1@x" }, Mails());
      // A quota row with total 1 is expected for the newly assigned item.
      Assert.Equal(1L, Column("select count(*) from learning_status_quota where item_id = @p0 and total = 1", added));
    }

    [Fact]
    public void YearStatusResetAlertsAtTheAlertWeeksAndResetsAtTheYearsEndOnce()
    {
      // The first and second alerts are due 4 and 2 weeks before year end. December 3 and 17 are
      // exactly 28 and 14 days before December 31.
      TestDb.Exec("insert into mandator_settings values (@p0, 'AdminTool.DefaultValues.StatusYearResetActive', 'true'), (@p0, 'AdminTool.DefaultValues.YearResetStatusFirstAlertWeeks', '4'), (@p0, 'AdminTool.DefaultValues.YearResetStatusSecondAlertWeeks', '2')", _alpha);
      Templates("EducationTime.ItemStatus.YearsEndReset.FirstAlert", "EducationTime.ItemStatus.YearsEndReset.SecondAlert", "EducationTime.ItemStatus.YearsEndReset.ResetAlert");
      Users(_alpha, 1, 2);
      var module = Insert("modules", "mandator_id", _alpha);
      var mandatory = Insert("items", "mandator_id, titleForLearners", _alpha, "Fire");
      var optional = Insert("items", "mandator_id", _alpha);
      // Only user 1 holds an item with status 1; user 2's item has status 2 and is expected to
      // receive no mail.
      TestDb.Exec(@"insert into module_items values (@p0, @p1, false), (@p0, @p2, true);
        insert into user_items (user_id, item_id, module_id, status) values (1, @p1, @p0, 1), (1, @p2, @p0, 1), (2, @p1, @p0, 2);
        insert into test_sessions (user_id, item_id) values (1, @p1)", module, mandatory, optional);

      // Each date after the first is run twice; the counts show that the repeat of a date adds
      // nothing.
      var counts = new[] { "2025-12-02", "2025-12-03", "2025-12-03", "2025-12-17", "2025-12-17", "2025-12-31", "2025-12-31" }
        .Select(date => { TestDb.RunJob(Jobs + "YearStatusResetNotificationsJob", "runtime=" + date); return Mails().Length; }).ToArray();

      Assert.Equal(new[] { 0, 1, 1, 2, 2, 3, 3 }, counts);
      Assert.Equal(new[] { "FirstAlert u1@x", "SecondAlert u1@x", "ResetAlert u1@x" }, Mails().Select(m => m.Split('.').Last()));
      // One of user 1's two items is reset to 0 and the other keeps 1, while user 2 keeps 2.
      Assert.Equal(new object[] { 0, 1, 2 }, TestDb.Table("select status from user_items order by user_id, status").AsEnumerable().Select(r => r[0]));
      Assert.Equal(2, Column("select state from test_sessions"));
      Assert.Contains("Fire", Column("select body from mails where codekey like '%Reset%'").ToString());
    }

    [Fact]
    public void CalendarYearlyCertificationEndsBeginsAndRemindsUsersAndTheirManagers()
    {
      TestDb.Exec("insert into mandator_settings values (@p0, 'AdminTool.DefaultValues.CalendarYearlyRecertificationActive', 'true')", _alpha);
      Templates("ModuleItemStatusOverride.OverrideAlert.eLearning", "ModuleItemStatusOverride.BeginNotification",
        "ModuleItemStatusOverride.FinalAlert.eLearning", "AdminTool.Re-Zertifizierung.ResponsiblePerson.Information");
      Insert("mail_templates", "codekey, subject, body", "ModuleItemStatusOverride.FirstAlert.eLearning", "", "{executionDate}");
      Users(_alpha, 10, 11, 12, 13);
      // Users 11 to 13 report to user 10. User 12 has no business email and language 1033, so its
      // mails are expected at u12@x with dates in US format.
      TestDb.Exec("update users set manager_id = 10, business_email = 'b' || id || '@x' where id <> 10; update users set business_email = null, language_id = 1033 where id = 12; update users set business_email = 'boss@x' where id = 10");
      // Calendar-yearly certification starting 2020 with a one-year interval, first alert 30 days
      // and final alert 10 days before the period's end, plus reminders to managers.
      var item = Insert("items", "mandator_id, titleForLearners, certificationType, certYearlyStartYear, certYearlyInterval, firstAlertDays, finalAlertDays, managerReminderRecipients",
        _alpha, "Yearly", 2, (short)2020, (short)1, 30, 10, 1);
      TestDb.Exec("insert into user_items (user_id, item_id, status, certifiedDate) values (11, @p0, 2, '2024-05-01'), (12, @p0, 2, '2024-05-01'), (13, @p0, 2, '2025-01-01 10:00')", item);

      // Users 11 and 12 were certified in 2024, so at 2025-01-02 that period has ended. User 13
      // was certified within the new period and keeps status 2.
      TestDb.RunJob(Jobs + "CalendarYearlyCertificationJob", "runtime=2025-01-02");
      Assert.Equal(new[] { "ModuleItemStatusOverride.OverrideAlert.eLearning b11@x", "ModuleItemStatusOverride.BeginNotification b11@x", "ModuleItemStatusOverride.BeginNotification b13@x" }, Mails());
      Assert.Equal(new object[] { 0, 0, 2 }, TestDb.Table("select status from user_items order by user_id").AsEnumerable().Select(r => r[0]));
      // The override date is the last second of the ended period.
      Assert.Equal(new DateTime(2024, 12, 31, 23, 59, 59), Column("select overrideDate from user_items where user_id = 11"));

      // With forcefail=Run, no mails are added.
      TestDb.RunJob(Jobs + "CalendarYearlyCertificationJob", "runtime=2025-12-05;forcefail=Run");
      Assert.Equal(3, Mails().Length);

      // December 5 is 26 days before year end and December 25 is 6 days before, so they fall in
      // the first and final windows; running each date twice sends each alert once.
      foreach (var date in new[] { "2025-12-05", "2025-12-05", "2025-12-25", "2025-12-25" })
      {
        TestDb.RunJob(Jobs + "CalendarYearlyCertificationJob", "runtime=" + date);
      }
      Assert.Equal(new[] { "ModuleItemStatusOverride.FirstAlert.eLearning b11@x", "ModuleItemStatusOverride.FirstAlert.eLearning u12@x", "AdminTool.Re-Zertifizierung.ResponsiblePerson.Information boss@x",
        "ModuleItemStatusOverride.FinalAlert.eLearning b11@x", "ModuleItemStatusOverride.FinalAlert.eLearning u12@x", "AdminTool.Re-Zertifizierung.ResponsiblePerson.Information boss@x" }, Mails().Skip(3));
      Assert.Equal(new object[] { "05.12.2025", "12/05/2025" }, TestDb.Table("select body from mails where codekey like '%FirstAlert%' order by mailTo").AsEnumerable().Select(r => r[0]));
      // Rows[1] is the manager's second mail, the final one, whose attachment id matches a files
      // row.
      var file = TestDb.Table("select f.filename, f.filedata from mails m join files f on f.id::text = m.attachmentIds where m.mailTo = 'boss@x' order by m.created").Rows[1];
      Assert.Equal("Yearly.csv", file["filename"]);
      // The CSV lists the managed users still due, with an empty business email for user 12.
      Assert.Equal("Lastname;Firstname;Email;Reminder\r\nL11;;b11@x;Second\r\nL12;;;Second", Encoding.UTF8.GetString((byte[])file["filedata"]));
    }

    [Fact]
    public void RecertificationCacheIsFilledForMandatorsWithTheTileAndEmptiedUnlessDoTruncateIsFalse()
    {
      var beta = Mandator("Beta", "Features.Recertification=true");
      // Only Alpha has the RZ tile; Beta has the feature but not the tile.
      TestDb.Exec("insert into mandator_settings values (@p0, 'DashBoardTiles', 'News, RZ')", _alpha);
      Users(_alpha, 1);
      var periodic = Insert("items", "mandator_id, certificationType", _alpha, 1);
      var calendar = Insert("items", "mandator_id, certificationType", _alpha, 2);
      var plain = Insert("items", "mandator_id", _alpha);
      TestDb.Exec(@"insert into user_items (user_id, item_id) values (1, @p0), (1, @p1), (1, @p2);
        insert into recertification_overview_cache (mandator_id, user_id) values (@p3, 7), (@p4, 8)", periodic, calendar, plain, _alpha, beta);

      TestDb.RunJob(Jobs + "RecertificationOverviewAdminCacheGeneratorJob");
      // Only the periodic item (certificationType 1) is cached, and the rows seeded for both
      // mandators are gone after the default run.
      Assert.Equal(new[] { periodic }, TestDb.Table("select item_id from recertification_overview_cache").AsEnumerable().Select(r => r[0]));

      TestDb.Exec("insert into recertification_overview_cache (mandator_id, user_id) values (@p0, 8)", beta);
      TestDb.RunJob(Jobs + "RecertificationOverviewAdminCacheGeneratorJob", "doTruncate=false");
      // With doTruncate=false, Beta's reinserted row 8 survives, and user 1 still appears once.
      Assert.Equal(new object[] { 1, 8 }, TestDb.Table("select user_id from recertification_overview_cache order by user_id").AsEnumerable().Select(r => r[0]));
    }
  }
}
