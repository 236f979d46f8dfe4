/*
 * Runs TrainingNotificationsEmailJob on trainings placed relative to the current time, then checks
 * the resulting mails, files, seats and notification states. The constructor seeds two mandators,
 * four users, the script and system user settings, and one training title. Each test chooses its
 * notifications through the TrainingNotificationsPull setting and adds templates, trainings and
 * bookings with the helpers. Mails reduces the queued mails to key and recipient strings, so most
 * checks compare one array.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Xunit;

namespace Veldabex.Jobs.Tests
{
  public class TrainingJobTests
  {
    private const string Job = "Veldabex.Jobs.JobsLib.TrainingNotificationsEmailJob";
    private readonly Guid _m, _title;

    public TrainingJobTests()
    {
      TestDb.Reset();
      _m = (Guid)TestDb.Table("insert into mandators (name) values ('Acme') returning id").Rows[0]["id"];
      TestDb.Exec("insert into mandators (name) values ('Other')");
      TestDb.Exec(@"insert into users (id, mandator_id, firstname, lastname, email) values (1, @p0, 'Sys', 'Admin', 'admin@acme.test'),
        (2, @p0, 'Ann', 'Lee', 'ann@acme.test'), (3, @p0, 'Bo', 'Kim', 'bo@acme.test'), (4, @p0, 'Cy', 'Ray', 'cy@acme.test')", _m);
      // User 1 serves as both script user and system user. The base URL ends in a slash, which the
      // links asserted later do not double.
      TestDb.Exec(@"insert into mandator_settings (mandator_id, key, value) values (@p0, 'ScriptUserId', '1'), (@p0, 'SystemUserId', '1'),
        (@p0, 'BaseVeldabexUrl', 'http://lms.acme.test/')", _m);
      // Mails use titleForLearners, so {title} renders First Aid rather than FA-1.
      _title = (Guid)TestDb.Table("insert into training_titles (mandator_id, title, titleForLearners, tag) values (@p0, 'FA-1', 'First Aid', 'Health') returning id", _m).Rows[0]["id"];
    }

    private void Notifications(string pull)
    {
      TestDb.Exec("insert into mandator_settings (mandator_id, key, value) values (@p0, 'TrainingNotificationsPull', @p1)", _m, pull);
    }

    private void Templates(params string[] keys)
    {
      foreach (var key in keys)
      {
        // Each body starts with its key, so a test can see which template a mail came from.
        TestDb.Exec("insert into mail_templates (codekey, subject, body) values (@p0, '{title}', @p1)", "Jobs.ProcessTrainingNotifications." + key, key + " {title} {start}");
      }
    }

    private Guid Training(string start, string end, string kind = null)
    {
      // start and end are intervals added to the current time. kind sets at most one of the
      // virtual, teams and hybrid flags; no kind leaves all three false.
      return (Guid)TestDb.Table("insert into trainings (trainingTitle_id, mandator_id, startDate, endDate, isVirtual, isMSTeams, isHybrid) values (@p0, @p1, localtimestamp + @p2::interval, localtimestamp + @p3::interval, @p4 = 'virtual', @p4 = 'teams', @p4 = 'hybrid') returning id",
        _title, _m, start, end, kind ?? "").Rows[0]["id"];
    }

    private static void Users(Guid training, string values)
    {
      // After the training id, each tuple gives user_id, status, attendance, nights, expectation
      // and participated. The text is spliced into the SQL as given.
      TestDb.Exec("insert into training_users (training_id, user_id, status, attendance, nights, expectation, participated) select @p0, * from (values " + values + ") v", training);
    }

    private static string[] Mails()
    {
      // Strips the shared key prefix and pairs each key with its mailTo, ordered by key, then by
      // user.
      return TestDb.Table("select codekey, user_id, mailTo from mails order by codekey, user_id").AsEnumerable()
        .Select(r => r[0].ToString().Replace("Jobs.ProcessTrainingNotifications.", "") + ":" + r[2]).ToArray();
    }

    private static void Run()
    {
      // Limits the run to Acme and requires result code 0.
      var job = TestDb.RunJob(Job, "mandator=Acme");
      Assert.Equal(0, job["resultCode"]);
    }

    [Fact]
    public void EachBookedUserOfAHybridTrainingGetsTheReminderOfTheirAttendanceOnce()
    {
      Notifications("TrainingStartReminder");
      Templates("ParticipantTrainingReminder", "ParticipantMsTeamsTrainingReminder");
      var training = Training("20 hours", "24 hours", "hybrid");
      // Users 2 and 3 have status 2, with attendance 1 and 2; user 4 has status 0.
      Users(training, "(2, 2, 1, 0, null, false), (3, 2, 2, 0, null, false), (4, 0, 2, 0, null, false)");

      Run();
      Run();

      // The second run added nothing. Attendance 1 gets the plain reminder and attendance 2 the
      // MsTeams one, while status 0 gets none.
      Assert.Equal(new[] { "ParticipantMsTeamsTrainingReminder:bo@acme.test", "ParticipantTrainingReminder:ann@acme.test" }, Mails());
      var body = TestDb.Table("select subject, body from mails where user_id = 2").Rows[0];
      Assert.Equal("First Aid", body["subject"]);
      var start = (DateTime)TestDb.Table("select startDate from trainings").Rows[0][0];
      // {start} renders the stored start date as dd.MM.yyyy HH:mm.
      Assert.StartsWith("ParticipantTrainingReminder First Aid " + start.ToString("dd.MM.yyyy HH:mm"), body["body"].ToString());
    }

    [Fact]
    public void VirtualAndMsTeamsTrainingsHaveTheirOwnReminderKeys()
    {
      Notifications("TrainingStartReminder");
      Templates("ParticipantVirtualTrainingReminder", "ParticipantMsTeamsTrainingReminder", "ParticipantTrainingReminder");
      Users(Training("12 hours", "13 hours", "virtual"), "(2, 2, 2, 0, null, false)");
      Users(Training("12 hours", "13 hours", "teams"), "(3, 2, 2, 0, null, false)");
      Users(Training("12 hours", "13 hours"), "(4, 2, 1, 0, null, false)");

      Run();

      // Virtual and teams trainings use their own keys. The plain training with attendance 1 gets
      // ParticipantTrainingReminder.
      Assert.Equal(new[] { "ParticipantMsTeamsTrainingReminder:bo@acme.test", "ParticipantTrainingReminder:cy@acme.test", "ParticipantVirtualTrainingReminder:ann@acme.test" }, Mails());
    }

    [Fact]
    public void BegunTrainingsAreSkippedFeedbackGoesOnAndHandledNotificationsAreNotResent()
    {
      // Five notifications are pulled, so the training that has begun ends with five rows marked
      // done.
      Notifications("AutoInvite,Seats,ParticipantsList,FeedbackExecute,HandledSchedulerChanges");
      Templates("FeedbackExecute", "ReservedUserNotification");
      TestDb.Exec("insert into mail_templates (codekey, subject, body) values ('AdminTool.Inhalt.Trainings.UserList.Mail.RELEASE', 'Invitation', '{title} {trainingLink}')");
      // This training began a day ago. User 2 took part, and user 4 has status 0 but gets no
      // invitation for it.
      var begun = Training("-1 day", "-20 hours");
      Users(begun, "(2, 2, 1, 0, null, true), (4, 0, 1, 0, null, false)");
      var trainer = (Guid)TestDb.Table("insert into trainers (firstname, lastname, email) values ('Tom', 'Teach', 'tom@x.test') returning id").Rows[0]["id"];
      TestDb.Exec("insert into training_trainers (training_id, trainer_id) values (@p0, @p1)", begun, trainer);
      var next = Training("21 days", "21 days 8 hours");
      // The next training is three weeks away. User 2 is booked with 2 nights and expectation CPR,
      // and user 4 has status 0.
      Users(next, "(2, 2, 1, 2, 'CPR', false), (4, 0, 1, 0, null, false)");
      // User 3 holds a reservation for the title and gets ReservedUserNotification.
      TestDb.Exec("insert into training_reservations (trainingTitle_id, user_id) values (@p0, 3)", _title);
      var handout = (Guid)TestDb.Table("insert into files (mandator_id, filename, filedata) values (@p0, 'handout.pdf', 'x') returning id", _m).Rows[0]["id"];
      // The file annotated on the title goes out with the invitation.
      TestDb.Exec("insert into annotations (mandator_id, object_id, annotationType_id, file_id) values (@p0, @p1, 1, @p2)", _m, _title, handout);

      Run();
      Run();

      // Over two runs each mail goes out once: the invitation to user 4, FeedbackExecute to user 2
      // as a participant, and the reservation notice to user 3.
      Assert.Equal(new[] { "AdminTool.Inhalt.Trainings.UserList.Mail.RELEASE:cy@acme.test", "FeedbackExecute:ann@acme.test", "ReservedUserNotification:bo@acme.test" }, Mails());
      Assert.Contains("item_id=" + begun, TestDb.Table("select body from mails where codekey like '%FeedbackExecute'").Rows[0][0].ToString());
      Assert.Equal(5, TestDb.Table("select * from training_notifications where training_id = @p0 and done", begun).Rows.Count);
      // The invitation moved user 4 in the next training from status 0 to status 1.
      Assert.Equal(1, TestDb.Table("select * from training_users where training_id = @p0 and user_id = 4 and status = 1", next).Rows.Count);

      var invitation = TestDb.Table("select body, attachmentIds from mails where codekey like '%RELEASE'").Rows[0];
      Assert.Contains("First Aid <a href=\"http://lms.acme.test/Desktop.aspx?room=Curriculum&subroom=TrainingInfo&item_id=" + next, invitation["body"].ToString());
      var files = TestDb.Table("select id, filename, filedata from files where id::text = any(string_to_array(@p0, ','))", invitation["attachmentIds"]);
      // Four files go out: the handout and generated semicolon-separated lists. The lists carry
      // user 2's contact row, expectation and nights.
      Assert.Equal(4, files.Rows.Count);
      var text = string.Concat(files.AsEnumerable().Select(f => Encoding.UTF8.GetString((byte[])f["filedata"])));
      Assert.Contains("Lee;Ann;ann@acme.test;Acme", text);
      Assert.Contains("Lee;Ann;CPR", text);
      Assert.Contains("Lee;Ann;2", text);
    }

    [Fact]
    public void SeatsGoToTheStatusRecipientsAndAutoReleaseGivesBackTheSeatsThatEachPoolLeavesFree()
    {
      Notifications("Seats,AutoRelease");
      TestDb.Exec("insert into mail_templates (codekey, subject, body) values ('Jobs.ProcessTrainingNotifications.SeatsHost', '{title}', '{mandatorsSeats}')");
      // Both week settings are 4, which covers a training 14 days away. The status recipients form
      // one string with two addresses.
      TestDb.Exec(@"insert into mandator_settings (mandator_id, key, value) values (@p0, 'TrainingNotificationsBookedParticipantsWeeks', '4'),
        (@p0, 'TrainingNotificationsSeatsWeeks', '4'), (@p0, 'TrainingStatusMailRecipients', 'host@acme.test;desk@acme.test')", _m);
      var ouA = (Guid)TestDb.Table("insert into organisation_units (mandator_id, name) values (@p0, 'A') returning id", _m).Rows[0]["id"];
      var ouB = (Guid)TestDb.Table("insert into organisation_units (mandator_id, name) values (@p0, 'B') returning id", _m).Rows[0]["id"];
      TestDb.Exec("update users set organisationUnit_id = @p0 where id = 3", ouA);
      TestDb.Exec("update users set organisationUnit_id = @p0 where id = 4", ouB);
      var training = Training("14 days", "14 days 2 hours");
      // There are three pools: 10 seats for the mandator as a whole (its own id in the unit
      // column), 5 for unit A and 0 for unit B.
      TestDb.Exec("insert into training_seats (training_id, mandator_id, organisationUnit_id, seatCount) values (@p0, @p1, @p1, 10), (@p0, @p1, @p2, 5), (@p0, @p1, @p3, 0)",
        training, _m, ouA, ouB);
      Users(training, "(1, 2, 1, 0, null, false), (2, 2, 1, 0, null, false), (3, 2, 1, 0, null, false), (4, 2, 1, 0, null, false)");

      Run();
      Run();

      var seats = TestDb.Table("select organisationUnit_id, seatCount, releasedSeats from training_seats order by seatCount desc").AsEnumerable()
        .Select(r => (r[0].Equals(_m) ? "M" : r[0].Equals(ouA) ? "A" : "B") + r[1] + "/" + r[2]).ToArray();
      // Worked through: unit A has 5 seats and one booking (user 3), so it keeps 1 and releases 4.
      // Users 1, 2 and 4 are outside A, so the mandator pool keeps 3 of its 10 and releases 7. B
      // has nothing to give back.
      Assert.Equal(new[] { "M3/7", "A1/4", "B0/0" }, seats);
      Assert.Equal(new[] { "SeatsHost:host@acme.test;desk@acme.test" }, Mails());
      // The status body lists each pool with its seats, bookings and free seats; for unit A that
      // is 5, 1 and 4.
      Assert.Contains("<b>Acme\\A</b>\nPlätze: 5, gebucht: 1, frei: 4", TestDb.Table("select body from mails").Rows[0][0].ToString());
    }

    [Fact]
    public void CompletedFeedbackOfEachTrainerIsSentToThemWithTheReportOnceAndThenTheNotificationEnds()
    {
      Notifications("FeedbackCompleted,FeedbackReminder");
      TestDb.Exec("insert into mail_templates (codekey, subject, body) values ('Jobs.ProcessTrainingNotifications.FeedbackCompleted', 'Feedback {title}', '{attachmentFeedbackResult}')");
      TestDb.Exec("insert into mandator_settings (mandator_id, key, value) values (@p0, 'TrainingNotificationsFeedbackReminder', '30')", _m);
      // The training ended two days ago, and both booked users took part in it.
      var training = Training("-3 days", "-2 days");
      Users(training, "(2, 2, 1, 0, null, true), (3, 2, 1, 0, null, true)");
      var trainers = TestDb.Table("insert into trainers (firstname, lastname, email) values ('Tom', 'Teach', 'tom@x.test'), ('Una', 'Vox', 'una@x.test') returning id")
        .AsEnumerable().Select(r => (Guid)r[0]).ToArray();
      TestDb.Exec("insert into training_trainers (training_id, trainer_id) select @p0, unnest(@p1::uuid[])", training, trainers);
      // The first trainer has feedback from both participants; the second has feedback only from
      // user 2.
      TestDb.Exec("insert into training_feedback (training_id, trainer_id, user_id, rating, comment) values (@p0, @p1, 2, 4, 'clear'), (@p0, @p1, 3, 2, 'fast'), (@p0, @p2, 2, 5, null)",
        training, trainers[0], trainers[1]);

      Run();
      // Only the first trainer's feedback is complete, so only that trainer is mailed.
      Assert.Equal(new[] { "FeedbackCompleted:tom@x.test" }, Mails());
      var report = TestDb.Table("select filedata from files f join mails m on m.attachmentIds = f.id::text").Rows[0][0];
      // Worked through: ratings 4 and 2 average to 3.00, and the two comments are joined with ' |
      // '.
      Assert.Equal("trainer;feedbacks;rating;comments\nTom Teach;2;3.00;clear | fast\n", Encoding.UTF8.GetString((byte[])report));
      // {attachmentFeedbackResult} renders the report's file name.
      Assert.Equal("Feedback Tom Teach.csv", TestDb.Table("select body from mails").Rows[0][0]);

      // User 3's feedback completes the second trainer, who is mailed on the next run. The run
      // after that sends nothing.
      TestDb.Exec("insert into training_feedback (training_id, trainer_id, user_id, rating) values (@p0, @p1, 3, 3)", training, trainers[1]);
      Run();
      Run();

      Assert.Equal(new[] { "FeedbackCompleted:tom@x.test", "FeedbackCompleted:una@x.test" }, Mails());
      // Both pulled notifications end up marked done.
      Assert.Equal(2, TestDb.Table("select * from training_notifications where done").Rows.Count);
    }

    [Fact]
    public void FeedbackMailsOfAMultiMandatorTrainingLinkToEachUsersOwnMandator()
    {
      var other = TestDb.Table("select id from mandators where name = 'Other'").Rows[0][0];
      // User 5 belongs to the other mandator, which has its own base URL.
      TestDb.Exec(@"insert into users (id, mandator_id, firstname, lastname, email) values (5, @p0, 'Eve', 'Oz', 'eve@other.test');
        insert into mandator_settings (mandator_id, key, value) values (@p0, 'BaseVeldabexUrl', 'http://lms.other.test/');
        insert into mail_templates (codekey, subject, body) values ('Jobs.ProcessTrainingNotifications.FeedbackExecute', 'Execute', '{feedbackURL}'),
          ('Jobs.ProcessTrainingNotifications.FeedbackReminder', 'Reminder', '{feedbackURL}')", other);
      Notifications("FeedbackExecute,FeedbackReminder");
      var training = Training("-3 days", "-2 days");
      Users(training, "(2, 2, 1, 0, null, true), (5, 2, 1, 0, null, true)");
      TestDb.Exec("insert into trainers (firstname, lastname, email) values ('Tom', 'Teach', 'tom@x.test'); insert into training_trainers (training_id, trainer_id) select @p0, id from trainers", training);

      Run();

      var mails = TestDb.Table("select m.subject, m.body, u.mandator_id from mails m join users u on u.id = m.user_id order by m.subject, u.id").AsEnumerable().ToArray();
      Assert.Equal(new object[] { "Execute", "Execute", "Reminder", "Reminder" }, mails.Select(m => m["subject"]));
      foreach (var mail in mails)
      {
        // Each mail uses the base URL and mandator id of the recipient's mandator.
        Assert.Contains((mail["mandator_id"].Equals(_m) ? "http://lms.acme.test" : "http://lms.other.test") + "/Desktop.aspx?room=Curriculum&subroom=TrainingInfo&item_id=" + training + "&mandator_id=" + mail["mandator_id"], mail["body"].ToString());
      }
    }

    [Fact]
    public void AMandatorWhoseNotificationsFailFailsTheJobAfterTheOtherMandatorsHadTheirs()
    {
      // Ace pulls a notification name that does not exist.
      TestDb.Exec("insert into mandators (name) values ('Ace'); insert into mandator_settings (mandator_id, key, value) select id, 'TrainingNotificationsPull', 'NoSuchNotification' from mandators where name = 'Ace'");
      Notifications("TrainingStartReminder");
      Templates("ParticipantTrainingReminder");
      Users(Training("12 hours", "13 hours"), "(2, 2, 1, 0, null, false)");

      // Without the mandator parameter, Ace is processed as well.
      var job = TestDb.RunJob(Job);

      // Ace fails the job with -999, yet Acme's reminder is still queued.
      Assert.Equal(-999, job["resultCode"]);
      Assert.Equal(new[] { "ParticipantTrainingReminder:ann@acme.test" }, Mails());
    }
  }
}
