/*
 * Drives the mail jobs and CoordinatedMailSender against seeded templates and data, then reads the
 * mails table to see what was queued. Each test starts with one mandator, its base URL setting and
 * three users; user 9 manages users 7 and 8, and user 8 has no email address. RunTwice requires
 * each job to queue nothing on a second run. Errors are read from a log4net MemoryAppender
 * attached in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using log4net.Appender;
using log4net.Core;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Xunit;

namespace Veldabex.Jobs.Tests
{
  public class NotificationJobsTests
  {
    private static readonly MemoryAppender Log = new MemoryAppender();
    private readonly Guid _mandatorId;

    static NotificationJobsTests()
    {
      log4net.Config.BasicConfigurator.Configure(Log);
    }

    public NotificationJobsTests()
    {
      TestDb.Reset();
      Log.Clear();
      // The mandator key is passed as @p0 to the later inserts.
      _mandatorId = (Guid)TestDb.Table("insert into mandators (name) values ('Alpha') returning id").Rows[0]["id"];
      TestDb.Exec(@"insert into mandator_settings values (@p0, 'BaseVeldabexUrl', 'https://lms.example.org');
        insert into users (id, mandator_id, firstname, lastname, email, language_id, manager_id) values (9, @p0, 'Cy', 'Boss', 'boss@example.org', 1031, null),
          (7, @p0, 'Ann', 'Lee', 'ann@example.org', 1033, 9), (8, @p0, 'Bo', 'Kim', null, 1031, 9)", _mandatorId);
    }

    private DataTable Mails()
    {
      // Rows are ordered by creation time, then subject, so they come back in the order the tests
      // queued them.
      return TestDb.Table("select * from mails order by created, subject");
    }

    private static void Template(string key, string subject, string body)
    {
      TestDb.Exec("insert into mail_templates (codekey, subject, body) values (@p0, @p1, @p2)", key, subject, body);
    }

    private Guid Id(string sql, params object[] args)
    {
      // The mandator key is always @p0, so the extra arguments start at @p1. "returning id" is
      // appended to the given insert.
      return (Guid)TestDb.Table(sql + " returning id", new object[] { _mandatorId }.Concat(args).ToArray()).Rows[0]["id"];
    }

    private DataTable RunTwice(string job)
    {
      TestDb.RunJob("Veldabex.Jobs.JobsLib." + job);
      var mails = Mails();
      TestDb.RunJob("Veldabex.Jobs.JobsLib." + job);
      // The second run must queue no further mail. The test inspects the snapshot taken after the
      // first run.
      Assert.Equal(mails.Rows.Count, Mails().Rows.Count);
      return mails;
    }

    private Veldabex.Core.Result Send(string key, int userId, int languageId)
    {
      // The context carries the module title Safety and the status passed, which {title} and
      // {status} render.
      var user = new AffectedUser(userId, "", "Lee", "Ann", languageId, mandatorId: _mandatorId);
      var context = new ModuleNotificationContext("Safety", "passed", "", "", Guid.NewGuid(), user, _mandatorId);
      var combiner = new MessagePlaceholderCombiner<IModuleNotificationContext>(context, new ModuleMailFactory(), new ActionExecutingUser());
      var files = new FixedFileListAttachmentGenerator(new List<Guid> { Guid.Empty, Guid.Empty });
      // The recipient names only a user and a language, so the mail address comes from the users
      // row. Two attachment ids pass through the generator.
      return new CoordinatedMailSender(key, context, combiner).SendEmail(new MailRecipient { UserId = userId, LanguageId = languageId }, attachmentGenerator: files);
    }

    [Fact]
    public void TheTemplateIsTakenInTheLanguageElseTheDefaultElseTheBaseAndAMissingOneFails()
    {
      // Template K exists for 1031 and 1033. V exists only for 1033 and has K as its base.
      TestDb.Exec(@"insert into mail_templates (codekey, language_id, subject, body, base_codekey) values
        ('K', 1031, 'Hallo {firstname}', '{title}: {status} {unknown}', null), ('K', 1033, 'Hello {firstname}', '{title}', null), ('V', 1033, 'Variant', 'V', 'K')");

      Assert.True(Send("K", 7, 1033).Success);
      // There is no 1036 template, so the 1031 one is used.
      Assert.True(Send("K", 7, 1036).Success);
      // V has no 1031 template, so its base K in 1031 is taken.
      Assert.True(Send("V", 7, 1031).Success);
      Assert.True(Send("V", 7, 1033).Success);
      var missing = Send("Nope", 7, 1033);
      Assert.False(missing.Success);
      Assert.Contains("Nope", missing.Error);
      // User 8 has no email address, so this send fails and queues nothing.
      Assert.False(Send("K", 8, 1031).Success);

      var mails = Mails();
      Assert.Equal(4, mails.Rows.Count);
      Assert.Equal(new object[] { "ann@example.org", "Hello Ann", "Safety" }, new[] { mails.Rows[0]["mailTo"], mails.Rows[0]["subject"], mails.Rows[0]["body"] });
      // An unknown placeholder is left as written.
      Assert.Equal(new object[] { "Hallo Ann", "Safety: passed {unknown}" }, new[] { mails.Rows[1]["subject"], mails.Rows[1]["body"] });
      Assert.Equal("Hallo Ann", mails.Rows[2]["subject"]);
      Assert.Equal("Variant", mails.Rows[3]["subject"]);
      Assert.Equal(_mandatorId, mails.Rows[2]["mandator_id"]);
      // The attachment ids are stored comma-joined, in the order the generator gave them.
      Assert.Equal(Guid.Empty + "," + Guid.Empty, mails.Rows[3]["attachmentIds"]);
    }
  
    [Fact]
    public void ModuleNotificationsSendTheStatusAndTheAvailabilityOnce()
    {
      Template("Module.CurrentLearningStatus.Notification", "Status {title}", "Hi {firstname}: {status}");
      Template("Module.Availability.Notification", "Available {title}", "{availableFrom} - {availableTo}");
      // The resource strings supply the words for item type 0 and the passed status. They also
      // supply Unlimited, which is shown for an empty availableTo.
      TestDb.Exec(@"insert into resource_strings values (null, 1031, 'AdminTool.AdminModuleDesigner.ModuleItemTypes.0', 'Course'),
        (null, 1031, 'LearnerDesktop.ToggleControl.Status.Generic.passed', 'passed'), (null, 1031, 'AdminTool.AdminMailTemplates.Unlimited', 'Unlimited')");
      // Safety's notification date is a day back, and Driving becomes available later, so each
      // module yields one of the two kinds of mail.
      var safety = Id("insert into modules (mandator_id, title, statusNotificationDate) values (@p0, 'Safety', localtimestamp - interval '1 day')");
      var driving = Id("insert into modules (mandator_id, title, availableFrom) values (@p0, 'Driving', '2030-05-01')");
      foreach (var item in new[] { Tuple.Create(safety, "Fire", 2), Tuple.Create(safety, "First aid", 0), Tuple.Create(driving, "Car", 0) })
      {
        var itemId = Id("insert into items (mandator_id, titleForLearners) values (@p0, @p1)", item.Item2);
        // Links the item to its module and gives user 7 a user_items row that ends with the
        // tuple's number.
        TestDb.Exec("insert into module_items values (@p0, @p1); insert into user_items values (7, @p1, @p0, @p2)", item.Item1, itemId, item.Item3);
      }

      // With an empty filter and a sort, DataTable.Select returns all rows ordered by subject.
      var mails = RunTwice("ModuleNotificationsJob").Select("", "subject");

      Assert.Equal(new object[] { "Available Driving", "Status Safety" }, mails.Select(m => m["subject"]));
      Assert.Matches("2030.* - Unlimited$", mails[0]["body"].ToString());
      // Fire, with value 2, shows the passed text, and First aid, with 0, shows nothing. Each item
      // gets its own line.
      Assert.Matches("^Hi Ann: Course Fire: passed\\s+Course First aid: \\s+$", mails[1]["body"].ToString());
    }

    [Fact]
    public void RatingNotificationsSendTheFirstMailElseAReminderWithTheRatingLink()
    {
      Template("Learner.Curriculum.Main.User.Command.COMPLETE", "Rate {title}", "{link}");
      Template("Jobs.ProcessRatingNotifications.NotifyUser", "Still rate {title}", "{link}");
      var items = new[] { "A", "B", "C" }.Select(t => Id("insert into items (mandator_id, titleForLearners, ratingEnabled) values (@p0, @p1, true)", t)).ToList();
      // @p0 holds all three item ids for unnest. C is already rated, and B got its first mail
      // eight days ago as a row without a subject.
      TestDb.Exec(@"insert into user_items (user_id, item_id, status) select 7, unnest(@p0), 2; insert into item_ratings values (7, @p3, 4);
        insert into mails (codekey, user_id, source_id, created) values ('Learner.Curriculum.Main.User.Command.COMPLETE', 7, @p2, localtimestamp - interval '8 days')", items.ToArray(), items[0], items[1], items[2]);

      RunTwice("RatingNotificationEmailJob");

      // Reading only rows with a subject drops the seeded row for B.
      var mails = TestDb.Table("select * from mails where subject is not null order by subject");
      // A gets its first mail, B gets its reminder, and the rated C gets nothing.
      Assert.Equal(new object[] { "Rate A", "Still rate B" }, mails.AsEnumerable().Select(m => m["subject"]));
      Assert.Equal(string.Format("<a href=\"https://lms.example.org/Desktop.aspx?room=Ratings&subroom=UserItemRatings&forward=1&Menu=28&it=1&mode=new&item_id={0}\">A</a>", items[0]), mails.Rows[0]["body"]);
    }

    [Fact]
    public void QualificationNotificationsGoToUsersBelowTargetWithTheirManagersInCopy()
    {
      Template("Qualification.Below", "{qualificationName}", "{currentEducationTime} of {targetTime}, {deltaTime} to go");
      // Only users with status 1 are notified, and locked users are left out, which excludes users
      // 10 and 11.
      TestDb.Exec(@"insert into mandator_settings values (@p0, 'Jobs.QualificationNotifications.UserStatuses', '1'), (@p0, 'Jobs.QualificationNotifications.ExcludeLockedUsersFromNotifications', 'true');
        insert into users (id, mandator_id, email, is_locked, status) values (10, @p0, 'locked@example.org', true, 1), (11, @p0, 'gone@example.org', false, 2)", _mandatorId);
      var qualification = Id("insert into qualifications (mandator_id, name, targetTime) values (@p0, 'First aider', 600)");
      Id("insert into qualification_notifications (qualification_id, mailTemplateCodekey) values (@p1, 'Qualification.Below')", qualification);
      // The values are minutes against a target of 600. User 9 has reached the target, and user 8
      // has no row at all.
      TestDb.Exec("insert into user_qualifications values (7, @p0, 90), (10, @p0, 0), (11, @p0, 0), (9, @p0, 600)", qualification);

      var mails = RunTwice("QualificationNotificationsJob");

      Assert.Equal(1, mails.Rows.Count);
      // Worked through: 90 minutes renders as 1:30, the target of 600 as 10:00, and the 510 still
      // missing as 8:30. Manager 9 is in copy.
      Assert.Equal(new object[] { "ann@example.org", "boss@example.org", "First aider", "1:30 of 10:00, 8:30 to go" }, new[] { "mailTo", "mailCC", "subject", "body" }.Select(c => mails.Rows[0][c]));
    }

    [Fact]
    public void DataExchangeMailListsTheNewAndTheChangedFilesOfTheSubscribedAreas()
    {
      // The text between the entry markers is repeated once per file and filled into {newEntries}
      // or {changedEntries}.
      Template("LearnerDesktop.DataExchangeDailyNotification", "News", "New: {newEntries} Changed: {changedEntries}[START_ENTRY]{postingLink} in {areaTitle} by {user}[END_ENTRY]");
      var area = Id("insert into data_exchange_areas (mandator_id, name) values (@p0, 'Plans')");
      // new.pdf was created an hour ago, and changed.pdf was modified an hour ago by user 7.
      // old.pdf was untouched for years, so only the first two files are listed.
      TestDb.Exec(@"insert into data_exchange_subscribers values (@p0, 7), (@p0, 8); insert into data_exchange_files (area_id, name, created, createdBy, modified, modifiedBy) values
        (@p0, 'new.pdf', localtimestamp - interval '1 hour', 9, null, null), (@p0, 'changed.pdf', '2020-01-01', 9, localtimestamp - interval '1 hour', 7), (@p0, 'old.pdf', '2020-01-01', 9, null, null)", area);

      TestDb.RunJob("Veldabex.Jobs.JobsLib.DataExchangeEmailJob");

      var mails = Mails();
      // Subscriber 8 has no email address, and only one mail is expected.
      Assert.Equal(1, mails.Rows.Count);
      // A new file names its creator, and a changed file names its last modifier.
      Assert.Matches("^New: <a href=\"https://lms.example.org/Desktop.aspx\\?room=DataExchange&area_id=[-0-9a-f]+&file_id=[-0-9a-f]+&mandator_id=[-0-9a-f]+\">new.pdf</a> in <a [^>]+>Plans</a> by Cy Boss\\s+"
        + "Changed: <a [^>]+>changed.pdf</a> in <a [^>]+>Plans</a> by Ann Lee\\s+$", mails.Rows[0]["body"].ToString());
    }

    [Fact]
    public void DataExchangeMailThatFailsForASubscriberIsLogged()
    {
      var area = Id("insert into data_exchange_areas (mandator_id, name) values (@p0, 'Plans')");
      // No template is inserted here, so building user 7's mail fails.
      TestDb.Exec("insert into data_exchange_subscribers values (@p0, 7); insert into data_exchange_files (area_id, name, created, createdBy) values (@p0, 'new.pdf', localtimestamp - interval '1 hour', 9)", area);

      TestDb.RunJob("Veldabex.Jobs.JobsLib.DataExchangeEmailJob");

      Assert.Empty(Mails().Rows);
      // The failure is logged at error level with the exception attached, and no mail row is
      // written.
      Assert.Contains(Log.GetEvents(), e => e.Level == Level.Error && e.RenderedMessage.EndsWith("dataexchange reminder to user 7") && e.ExceptionObject.Message.Contains("No mail template"));
    }

    [Fact]
    public void AppointmentsReminderListsTheDueAppointmentsOnceAndSetsTheMailDate()
    {
      // The text after the repeater marker is repeated for each appointment; the text before it
      // appears once.
      Template("Learner.Kommunikation.Termine.AppointmentsReminder", "Appointments", "Hi {firstname}--REPEATER_SECTION_DONTDELETE--{AppointmentTitle}|{AppointmentStart}|{AppointmentEnd}|{AppointmentLocation}|{AppointmentStarterURL}");
      // A reminderDays of 10000 makes the far-off appointments due now. Later, with 1 day, is not
      // due and is not listed.
      TestDb.Exec(@"insert into appointments (mandator_id, title, location, startDate, endDate, reminderDays) values (@p0, 'Kickoff', 'Room 1', '2030-01-02 09:00', '2030-01-02 10:00', 10000),
          (@p0, 'Review', 'Room 2', '2030-01-03 14:00', null, 10000), (@p0, 'Later', 'Room 3', '2030-01-04 14:00', null, 1);
        insert into appointment_users select id, 7 from appointments", _mandatorId);

      var mails = RunTwice("AppointmentsEmailJob");

      Assert.Equal(1, mails.Rows.Count);
      // A missing endDate leaves its field empty. Each starter link carries the appointment id and
      // the mandator id.
      Assert.Matches("^Hi Ann" + "Kickoff\\|01/02/2030 9:00 AM\\|01/02/2030 10:00 AM\\|Room 1\\|<a href=\"https://lms.example.org/Desktop.aspx\\?room=Appointments&type=Appointment&appt=[-0-9a-f]+&mandator_id=[-0-9a-f]+\">Kickoff</a>\\s+"
        + "Review\\|01/03/2030 2:00 PM\\|\\|Room 2\\|<a [^>]+>Review</a>\\s+$", mails.Rows[0]["body"].ToString());
      // The job records a mail date on the user, and the second run of RunTwice sends nothing.
      Assert.NotEqual(DBNull.Value, TestDb.Table("select appointmentMailDate from users where id = 7").Rows[0][0]);
    }

    [Fact]
    public void AppointmentsReminderWithoutARepeaterSectionIsFilledWithTheFirstAppointment()
    {
      Template("Learner.Kommunikation.Termine.AppointmentsReminder", "Appointments", "Hi {firstname}: {AppointmentTitle}|{AppointmentLocation}");
      TestDb.Exec(@"insert into appointments (mandator_id, title, location, startDate, endDate, reminderDays) values (@p0, 'Kickoff', 'Room 1', '2030-01-02 09:00', null, 10000);
        insert into appointment_users select id, 7 from appointments", _mandatorId);

      TestDb.RunJob("Veldabex.Jobs.JobsLib.AppointmentsEmailJob");

      // Without the repeater marker, the body is filled once, from the only appointment.
      Assert.Equal("Hi Ann: Kickoff|Room 1", Mails().Rows[0]["body"].ToString().Trim());
    }
  }
}
