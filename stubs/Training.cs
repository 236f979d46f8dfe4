// Stand-in for the product's trainings, trainer feedback, placeholder formatters and file exporters (sql/40_training.sql).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Veldabex.BizObjects;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.BizObjects.Mail.PlaceholderFormatters;
using Veldabex.BizObjects.Tas.Export;
using Veldabex.DataAccess;
using Veldabex.Web.UI;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using WELRODOR.Utils.Enumerations;

namespace Veldabex.BizObjects
{
  public static class BOTraining
  {
    public enum WorkflowType { Pull, Push, undefined, missingInTable }

    public enum NotificationType
    {
      AutoInvite, Seats, RemainingSeatsOpen, AutoReleaseWarning, AutoRelease, ParticipantsList, TestStatusParticipants,
      TestStatusParticipantsForTrainer, FeedbackExecute, FeedbackReminder, FeedbackCompleted, FeedbackCompletedPerMandator,
      PreconditionsNotMetFirst, PreconditionsNotMetLast, TrainingStartReminder, HandledSchedulerChanges,
      EventFeedbackFirstReminder, EventFeedbackSubsequentReminder, ExecuteCompleted, ExecuteCompletedPerMandator
    }

    public enum NotificationAction { No, Yes, YesNotContinuously }

    public enum EmailFilterValues { All }

    public enum BookingFilterValues { NotBooked, Booked }

    public enum PreconditionFilterValues { All }

    public enum AttendanceFilterValues { AnyRole }

    public enum CreditpointsFilterValues { All }

    public enum CertificateFilterValues { All }

    public enum ExpectationFilterValues { All }

    internal const string Booked = "tu.status = 2";

    private static List<NotificationType> Types(string notifications)
    {
      return (notifications ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(s => (NotificationType)Enum.Parse(typeof(NotificationType), s.Trim(), true)).ToList();
    }

    internal static int Stored(NotificationType type)
    {
      return (int)(type == NotificationType.ExecuteCompleted ? NotificationType.FeedbackCompleted
        : type == NotificationType.ExecuteCompletedPerMandator ? NotificationType.FeedbackCompletedPerMandator : type);
    }

    public static string GetNotificationTypeStringList(string notifications)
    {
      return string.Join(", ", Types(notifications));
    }

    public static void InitializeTrainingNotifications(Guid mandatorId, WorkflowType workflowType, string notifications, bool multiMandator)
    {
      Sql.Run(@"insert into training_notifications (training_id, mandator_id, notificationType_id)
        select t.id, @p0, n from trainings t join training_titles tt on tt.id = t.trainingTitle_id cross join unnest(@p2::int[]) n
        where tt.workflow = @p1 and (t.mandator_id = @p0 or @p3 and exists (select 1 from training_seats s where s.training_id = t.id and s.mandator_id = @p0))
          and not exists (select 1 from training_notifications x where x.training_id = t.id and x.mandator_id = @p0 and x.notificationType_id = n)",
        mandatorId, (int)workflowType, Types(notifications).Select(t => (int)t).ToArray(), multiMandator);
    }

    public static DataTable HandleTrainingNotifications(Guid mandatorId, WorkflowType workflowType, int seatsWeeks, int participantsListDays,
      int autoReleaseWarningWeeks, int bookedParticipantsWeeks, int trainerInfoWeeks, int feedbackReminder, int preconditionsNotMetFirstWeeks,
      int preconditionsNotMetLastWeeks, bool requireParticipationForPoll, DateTime? eventFeedbackStartDate)
    {
      return Sql.Table(@"select t.id as training_id, t.trainingTitle_id, t.isVirtual, t.isMSTeams as isMsTeams, t.isHybrid, tt.title, tt.titleForLearners,
          t.startDate, t.endDate, n.notificationType_id, tt.endFeedbackReminderMonths, tt.eventFeedbackEndMonths, tt.eventFeedbackStartWeeks
        from training_notifications n join trainings t on t.id = n.training_id join training_titles tt on tt.id = t.trainingTitle_id,
          lateral (select coalesce(t.endDate, t.startDate) as endDate, make_interval(days => @p7) as reminder) e
        where n.mandator_id = @p0 and tt.workflow = @p1 and not n.done and localtimestamp >= case n.notificationType_id
            when 1 then t.startDate - make_interval(weeks => @p2) when 2 then t.startDate - make_interval(weeks => @p2)
            when 3 then t.startDate - make_interval(weeks => @p4) when 4 then t.startDate - make_interval(weeks => @p5)
            when 5 then t.startDate - make_interval(days => @p3) when 6 then t.startDate - make_interval(weeks => @p6)
            when 7 then t.startDate - make_interval(weeks => @p6) when 8 then e.endDate when 9 then e.endDate + e.reminder
            when 10 then e.endDate when 11 then e.endDate when 12 then t.startDate - make_interval(weeks => @p8)
            when 13 then t.startDate - make_interval(weeks => @p9) when 14 then t.startDate - make_interval(hours => coalesce(nullif(t.emailReminderHours, 0), 24))
            when 16 then e.endDate + make_interval(weeks => tt.eventFeedbackStartWeeks)
            when 17 then e.endDate + make_interval(weeks => tt.eventFeedbackStartWeeks) + e.reminder else '-infinity' end
          and (n.handled is null or n.notificationType_id not in (9, 17) or n.handled + e.reminder <= localtimestamp)
          and (n.notificationType_id not in (16, 17) or @p10::timestamp is null or e.endDate >= @p10)
        order by t.startDate, n.notificationType_id",
        mandatorId, (int)workflowType, seatsWeeks, participantsListDays, autoReleaseWarningWeeks, bookedParticipantsWeeks, trainerInfoWeeks,
        feedbackReminder, preconditionsNotMetFirstWeeks, preconditionsNotMetLastWeeks, eventFeedbackStartDate);
    }

    public static void NotificationHandled(Guid trainingId, NotificationType type, NotificationAction action, bool requireParticipationForPoll)
    {
      Sql.Run("update training_notifications set handled = localtimestamp, done = @p2 where training_id = @p0 and notificationType_id = @p1",
        trainingId, Stored(type), action != NotificationAction.Yes);
    }

    public static void NotificationHandledMandator(Guid trainingId, Guid mandatorId, NotificationType type)
    {
      Sql.Run("update training_notifications set handled = localtimestamp, done = true where training_id = @p0 and mandator_id = @p1 and notificationType_id = @p2",
        trainingId, mandatorId, Stored(type));
    }

    public static DataTable GetTrainingEventUserList(Veldabex.Web.UI.AppUser user, Guid mandatorId, bool multiMandator, Guid trainingId,
      string nameFilter, string orgUnitFilter, EmailFilterValues emailFilter, BookingFilterValues bookingFilter, string roleFilter,
      string statusFilter, PreconditionFilterValues preconditionFilter, AttendanceFilterValues attendanceFilter,
      CreditpointsFilterValues creditpointsFilter, CertificateFilterValues certificateFilter, ExpectationFilterValues expectationFilter,
      YesNo waitingList, bool includeInactive, string filter1, string filter2, string filter3, string filter4, int sortColumn,
      int pageIndex, int pageSize, ref int total)
    {
      var users = Sql.Table(@"select tu.user_id, u.lastname, u.firstname, u.email, tu.nights from training_users tu join users u on u.id = tu.user_id
        where tu.training_id = @p0 and tu.status = @p1 and (@p2 or u.mandator_id = @p3) order by u.lastname, u.firstname limit @p4 offset @p5",
        trainingId, bookingFilter == BookingFilterValues.Booked ? 2 : 0, multiMandator, mandatorId, pageSize, (pageIndex - 1) * pageSize);
      total = users.Rows.Count;
      return users;
    }

    public static DataRow Select(Guid mandatorId, Guid trainingId)
    {
      return Sql.Row("select t.*, tt.workflow, tt.title, tt.titleForLearners, tt.tag from trainings t join training_titles tt on tt.id = t.trainingTitle_id where t.id = @p0", trainingId);
    }

    public static DataRow SelectTitle(Guid trainingTitleId)
    {
      return Sql.Row("select * from training_titles where id = @p0", trainingTitleId);
    }

    public static DataTable SelectSeatCounts(Guid? mandatorId, Guid? orgUnitId, Guid trainingId, bool onlyMandator, bool multiMandator)
    {
      return Sql.Table(@"with r as (select s.*, case when s.seatCount > 0 then s.organisationUnit_id else s.mandator_id end as pool
            from training_seats s where s.training_id = @p2),
          b as (select coalesce(r.organisationUnit_id, u.mandator_id) as unit, coalesce(r.pool, u.mandator_id) as pool
            from training_users tu join users u on u.id = tu.user_id left join r on r.organisationUnit_id = u.organisationUnit_id where tu.training_id = @p2 and " + Booked + @"),
          x as (select r.mandator_id, r.organisationUnit_id, r.seatCount,
              (select count(*) from b where case when r.pool = r.organisationUnit_id then b.pool else b.unit end = r.organisationUnit_id)::int as bookedSeatsMandator,
              coalesce(p.seatCount, 0) as parentOuSeatCount, (select count(*) from b where b.pool = r.pool)::int as parentOuBookedSeatCount,
              m.name as mandatorName, o.name as OrganisationUnitName
            from r left join r p on p.organisationUnit_id = r.pool join mandators m on m.id = r.mandator_id left join organisation_units o on o.id = r.organisationUnit_id
            where (@p0::uuid is null or r.mandator_id = @p0) and (@p1::uuid is null or r.organisationUnit_id = @p1) and (not @p3 or r.organisationUnit_id = r.mandator_id))
        select * from x union all select null, null, seatCount, ((select count(*) from b) - (select coalesce(sum(bookedSeatsMandator), 0) from x))::int, 0, 0, null, null
          from trainings where id = @p2 and @p4
        order by mandatorName, OrganisationUnitName nulls first",
        mandatorId, orgUnitId, trainingId, onlyMandator, multiMandator);
    }

    public static void SetTrainingMandatorReleasedSeats(Guid trainingId, Guid mandatorId, int seats)
    {
      SetTrainingOrgUnitReleasedSeats(trainingId, mandatorId, seats);
    }

    public static void SetTrainingOrgUnitReleasedSeats(Guid trainingId, Guid orgUnitId, int seats)
    {
      Sql.Run("update training_seats set seatCount = seatCount - @p2, releasedSeats = releasedSeats + @p2 where training_id = @p0 and organisationUnit_id = @p1",
        trainingId, orgUnitId, seats);
    }

    public static DataTable GetUsersForTrainingTestStatus(Guid trainingId, Guid mandatorId, bool forTrainer, int languageId)
    {
      return Sql.Table(@"select coalesce(ui.status, 0) as testStatus, u.firstname, u.lastname, i.title as testTitle
        from training_users tu join users u on u.id = tu.user_id join training_tests tt on tt.training_id = tu.training_id join items i on i.id = tt.item_id
        left join user_items ui on ui.user_id = tu.user_id and ui.item_id = tt.item_id
        where tu.training_id = @p0 and " + Booked + " and (@p2 or u.mandator_id = @p1) order by i.title, u.lastname, u.firstname", trainingId, mandatorId, forTrainer);
    }

    public static DataTable BuildParticipantsList(int userId, BOUser.SortSpec sort, Guid mandatorId, Mandator mandator, int languageId,
      Guid trainingId, bool flag1, bool flag2, string filter1, bool flag3, string filter2, bool flag4, string filter3,
      WorkflowType workflowType, bool flag5)
    {
      return Sql.Table(@"select u.lastname, u.firstname, u.email, m.name as mandator, o.name as organisationUnit
        from training_users tu join users u on u.id = tu.user_id join mandators m on m.id = u.mandator_id left join organisation_units o on o.id = u.organisationUnit_id
        where tu.training_id = @p0 and " + Booked + " and (@p1 or u.mandator_id = @p2) order by u.lastname, u.firstname", trainingId, mandator.TrainingsMultiMandator, mandatorId);
    }

    public static List<string> BuildTrainersList(Guid trainingId, string separator)
    {
      return Trainers(trainingId).AsEnumerable().Select(r => r["firstname"] + " " + r["lastname"]).ToList();
    }

    internal static DataTable Trainers(Guid trainingId)
    {
      return Sql.Table("select tr.lastname, tr.firstname, tr.email, x.nights from training_trainers x join trainers tr on tr.id = x.trainer_id where x.training_id = @p0 order by tr.lastname",
        trainingId);
    }

    private const string Participants = @" from training_users tu join users u on u.id = tu.user_id
        where tu.training_id = @p0 and " + Booked + " and (tu.participated or not @p1)";

    public static DataTable GetTrainingUsersFeedbackStatus(Guid trainingId, Guid mandatorId, bool allUsers, NotificationType type, bool requireParticipationForPoll)
    {
      return Sql.Table(@"select tu.user_id, u.mandator_id, u.language_id as Language_ID,
          (select count(*) from training_feedback f where f.training_id = @p0 and f.user_id = tu.user_id and f.trainer_id is not null)::int as pollsExecuted,
          (select count(*) from training_trainers x where x.training_id = @p0)::int as maxPolls,
          (select value from mandator_settings s where s.key = 'InstanceLink' and (s.mandator_id = u.mandator_id or s.mandator_id is null) order by s.mandator_id nulls last limit 1) as instanceLink"
        + Participants + " and (@p2 or u.mandator_id = @p3)", trainingId, requireParticipationForPoll, allUsers, mandatorId);
    }

    public static DataTable GetUsersForTrainingStartNotifications(Guid trainingId, Guid mandatorId, string key, string msTeamsKey, string localKey)
    {
      return Sql.Table(@"select u.mandator_id, tu.user_id as intUserCn, u.language_id as Language_ID, tu.attendance
        from training_users tu join users u on u.id = tu.user_id join trainings t on t.id = tu.training_id
        where tu.training_id = @p0 and " + Booked + @" and (u.mandator_id = @p1 or t.mandator_id = @p1)
          and not exists (select 1 from mails r where r.source_id = @p0 and r.user_id = tu.user_id
            and r.codekey = case when not t.isHybrid then @p2 when tu.attendance = 2 then @p3 when tu.attendance = 1 then @p4 else @p2 end)",
        trainingId, mandatorId, key, msTeamsKey, localKey);
    }

    public static DataTable GetUsersForTrainingActive(Guid mandatorId, Guid trainingId)
    {
      return Sql.Table("select tu.user_id from training_users tu join users u on u.id = tu.user_id where tu.training_id = @p0 and " + Booked + " and u.mandator_id = @p1",
        trainingId, mandatorId);
    }

    public static DataTable GetTrainingUsersEventFeedbackStatus(Guid trainingId, NotificationType type)
    {
      return Sql.Table(@"select tu.user_id, u.language_id as Language_ID,
        (select count(*) from training_feedback f where f.training_id = @p0 and f.user_id = tu.user_id and f.trainer_id is null)::int as pollsExecuted"
        + Participants + " and not (@p2 and exists (select 1 from mails m where m.source_id = @p0 and m.user_id = tu.user_id and m.codekey = 'Training.EventFeedback.FirstReminder'))",
        trainingId, false, type == NotificationType.EventFeedbackFirstReminder);
    }

    public static bool HasTrainerAssigned(Guid trainingId)
    {
      return Trainers(trainingId).Rows.Count > 0;
    }

    public static DataTable GetUsersForTrainingTitleReservedUserNotifications(List<Guid> trainingTitleIds)
    {
      return Sql.Table(@"select r.user_id, u.language_id as Language_ID, tt.titleForLearners, tt.tag, r.trainingTitle_id
        from training_reservations r join users u on u.id = r.user_id join training_titles tt on tt.id = r.trainingTitle_id where r.trainingTitle_id = any(@p0)",
        trainingTitleIds.ToArray());
    }
  }

  public class BOTrainingAction
  {
    public enum ActionType { Release }

    public class Training
    {
      public Training(DataRow row, BOTraining.WorkflowType workflowType)
      {
        Row = row;
        WorkflowType = workflowType;
      }

      public DataRow Row { get; private set; }
      public BOTraining.WorkflowType WorkflowType { get; private set; }
    }

    private readonly Mandator _mandator;
    private readonly Dictionary<int, Guid?> _users;
    private readonly Training _training;

    public BOTrainingAction(Mandator mandator, Veldabex.Web.UI.AppUser user, ActionType action, Dictionary<int, Guid?> users, Training training,
      bool flag1, bool flag2, bool flag3, bool flag4)
    {
      _mandator = mandator;
      _users = users;
      _training = training;
    }

    public string UrlRoot { get; set; }
    public List<Guid> AttachmentFileIDs { get; } = new List<Guid>();
    public List<string> AttachmentFileNames { get; } = new List<string>();
    public Guid? AttachmentFileIDExpectationsList { get; set; }
    public Guid? AttachmentFileIDParticipantsList { get; set; }
    public Guid? AttachmentFileIDOvernighList { get; set; }

    public void ExecuteAction()
    {
      var row = _training.Row;
      Guid trainingId = (Guid)row["id"];
      var files = AttachmentFileIDs.Concat(new[] { AttachmentFileIDExpectationsList, AttachmentFileIDParticipantsList, AttachmentFileIDOvernighList }
        .Where(f => f.HasValue).Select(f => f.Value)).Distinct().ToList();
      string link = string.Format("<a href=\"{0}Desktop.aspx?room=Curriculum&subroom=TrainingInfo&item_id={1}&mandator_id={2}&type={3}\">{4}</a>",
        UrlRoot, trainingId, _mandator.Id, (int)BOInbox.InboxMessageType.Training, row["titleForLearners"]);
      foreach (int userId in _users.Keys)
      {
        Sql.Run("update training_users set status = 1 where training_id = @p0 and user_id = @p1 and status = 0", trainingId, userId);
        int language = CommonHelper.GetInt(Sql.Scalar("select language_id from users where id = @p0", userId), _mandator.DefaultLanguageId);
        var context = Context(_mandator, row, language, _training);
        var combiner = new MessagePlaceholderCombiner<ITrainingNotificationContext>(context,
          new TrainingNotificationMailFactory(new KeyValuePair<string, string>("trainingLink", link), false), new ActionExecutingUser());
        new CoordinatedMailSender("AdminTool.Inhalt.Trainings.UserList.Mail.RELEASE", context, combiner, trainingId)
          .SendEmail(new MailRecipient { UserId = userId, LanguageId = language }, null, userId, null, null, new FixedFileListAttachmentGenerator(files));
      }
    }

    private static ITrainingNotificationContext Context(Mandator mandator, DataRow row, int language, Training training)
    {
      var localization = new Localization(language, mandator.ResourceString);
      string time = localization.ShortDateTimeFormat, date = localization.ShortDateOnlyFormat;
      DateTime start = (DateTime)row["startDate"], end = CommonHelper.GetDate(row["endDate"]) ?? start;
      return new TrainingNotificationContext(row["titleForLearners"].ToString(), DateRangeFormatter.FormatDateRange(start, null, time),
        DateRangeFormatter.FormatDateRange(end, null, time), DateRangeFormatter.FormatDateRange(start, null, date), DateRangeFormatter.FormatDateRange(end, null, date),
        new DateTimePlaceholderFormatter(mandator.ResourceStringFormat).FormatPlaceholderValue(language, start, end), "", (Guid)row["id"], mandator.Id,
        mandator.SystemUser.UserId, null, (Guid)row["id"], row["organizer_id"] as Guid?, training, DateRangeFormatter.FormatDateRange(start, end, time));
    }

    public static DataTable CreateExpectationsList(Veldabex.Web.UI.AppUser user, Guid trainingId, DataRow training, ref string appendix)
    {
      appendix = training["titleForLearners"] + " " + user.GetDateTimeString(training, "startDate", false);
      return Sql.Table(@"select tu.user_id, u.lastname, u.firstname, tu.expectation from training_users tu join users u on u.id = tu.user_id
        where tu.training_id = @p0 and " + BOTraining.Booked + @" and coalesce(tu.expectation, '') <> '' order by u.lastname, u.firstname", trainingId);
    }

    public static Dictionary<string, DataTable> CreateOvernightList(Veldabex.Web.UI.AppUser user, Guid trainingId, DataRow training,
      DataTable participants, out string filterValue, out string infoMessage)
    {
      filterValue = training["titleForLearners"].ToString();
      infoMessage = DateRangeFormatter.FormatDateRange((DateTime)training["startDate"], CommonHelper.GetDate(training["endDate"]),
        new Localization(user.LanguageId, user.Mandator.ResourceString).ShortDateTimeFormat);
      var nights = participants.DefaultView.ToTable(false, "lastname", "firstname", "nights");
      var trainers = BOTraining.Trainers(trainingId).DefaultView.ToTable(false, "lastname", "firstname", "nights");
      return new Dictionary<string, DataTable>
      {
        [user.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Participants.Label")] = nights,
        ["trainers"] = trainers,
        [user.ResourceString("AdminTool.General.Lists.Caption.Trainers")] = trainers
      };
    }

    public static bool HasMetPreconditions(Guid trainingId, int userId)
    {
      return FailedPreconditions(trainingId, userId).Rows.Count == 0;
    }

    public static string FillFailedPreconditions(Guid mandatorId, Guid trainingId, int userId)
    {
      return string.Join("<br />\n", FailedPreconditions(trainingId, userId).AsEnumerable().Select(r => r["titleForLearners"].ToString()));
    }

    private static DataTable FailedPreconditions(Guid trainingId, int userId)
    {
      return Sql.Table(@"select coalesce(i.titleForLearners, i.title) as titleForLearners from training_preconditions p join trainings t on t.trainingTitle_id = p.trainingTitle_id
        join items i on i.id = p.item_id where t.id = @p0 and not exists (select 1 from user_items ui where ui.user_id = @p1 and ui.item_id = p.item_id and ui.status = 2)
        order by 1", trainingId, userId);
    }
  }

  public static class BOTrainers
  {
    public static List<TrainerFeedbackData> GetTrainingFeedbackStatusPerTrainer(Guid trainingId, Guid mandatorId, bool onlyActive, BOTraining.NotificationType type)
    {
      return Sql.Table(@"select tr.id, tr.email, tr.language_id, tr.user_id,
          (select count(*) from training_feedback f where f.training_id = @p0 and f.trainer_id = tr.id)::int as completed,
          (select count(*) from training_users tu where tu.training_id = @p0 and tu.status = 2)::int as total,
          exists (select 1 from training_feedback f where f.training_id = @p0 and f.trainer_id = tr.id and f.completed >
            coalesce((select max(handled) from training_notifications n where n.training_id = @p0 and n.notificationType_id = @p1), '-infinity')) as anyNew
        from training_trainers x join trainers tr on tr.id = x.trainer_id where x.training_id = @p0", trainingId, BOTraining.Stored(type))
        .AsEnumerable().Select(r => new TrainerFeedbackData
        {
          Id = (Guid)r["id"],
          Email = r["email"].ToString(),
          LanguageId = r["language_id"] as int?,
          VeldabexUserId = r["user_id"] as int?,
          FeedbacksCompleted = (int)r["completed"],
          TotalFeedbacks = (int)r["total"],
          AnyCompletedSinceLastNotification = (bool)r["anyNew"]
        }).ToList();
    }
  }

  public class TrainerFeedbackData
  {
    public Guid Id { get; set; }
    public bool AnyCompletedSinceLastNotification { get; set; }
    public int FeedbacksCompleted { get; set; }
    public int TotalFeedbacks { get; set; }
    public int? LanguageId { get; set; }
    public string Email { get; set; }
    public int? VeldabexUserId { get; set; }
  }

  public static class BOInbox
  {
    public enum InboxMessageType { Training = 1 }
  }

  public static class BOAnnotations
  {
    public enum AnnotationType { MAIL_ATTACHMENT = 1 }

    public static DataTable GetAnnotations(Mandator mandator, Guid objectId, int? annotationType, int? userId)
    {
      return Sql.Table("select id, annotationType_id, file_id, text from annotations where object_id = @p0 and (mandator_id = @p1 or mandator_id is null) and (@p2::int is null or annotationType_id = @p2)",
        objectId, mandator.Id, annotationType);
    }
  }

  public static partial class BOFiles
  {
    internal static string Csv(DataTable table, int startColumn)
    {
      var columns = table.Columns.Cast<DataColumn>().Skip(startColumn).ToList();
      return string.Join(";", columns.Select(c => c.ColumnName)) + "\n"
        + string.Concat(table.AsEnumerable().Select(r => string.Join(";", columns.Select(c => r[c])) + "\n"));
    }
  }
}

namespace Veldabex.BizObjects.Configuration
{
  public class TrainingMailSettings
  {
    public TrainingMailSettings(Func<string, string> getSetting)
    {
      EventFeedbackStartDate = CommonHelper.GetDate(getSetting("Training.EventFeedback.StartDate"));
    }

    public DateTime? EventFeedbackStartDate { get; private set; }
  }
}

namespace Veldabex.BizObjects.Tas.Export
{
  public class TrainerFeedbackParameters
  {
    public Veldabex.Web.UI.AppUser RequestingUser { get; set; }
    public Guid TrainingTitleId { get; set; }
    public Guid TrainingEventId { get; set; }
    public Guid TrainerId { get; set; }
    public bool IsAggregate { get; set; }
  }

  public class TrainerFeedbackReportGenerator
  {
    private readonly TrainerFeedbackParameters _parameters;

    public TrainerFeedbackReportGenerator(TrainerFeedbackParameters parameters, Veldabex.BizObjects.Tas.IDataLayer dataLayer)
    {
      _parameters = parameters;
    }

    public Guid GetFileID()
    {
      var p = _parameters;
      var report = Sql.Table(@"select tr.firstname || ' ' || tr.lastname as trainer, count(f.*)::int as feedbacks, round(avg(f.rating), 2)::text as rating,
          string_agg(f.comment, ' | ' order by f.comment) as comments
        from trainers tr left join training_feedback f on f.trainer_id = tr.id and f.training_id = @p1 where tr.id = @p0 group by tr.id", p.TrainerId, p.TrainingEventId);
      return BOFiles.Store(p.RequestingUser.Mandator.Id, "Feedback " + report.Rows[0]["trainer"] + ".csv", BOFiles.Csv(report, 0));
    }
  }
}

namespace Veldabex.BizObjects.Mail.AttachmentGenerators
{
  public class TrainingActionAttachmentFeedbackGenerator : IMailAttachmentGenerator
  {
    private readonly TrainerFeedbackReportGenerator _generator;

    public TrainingActionAttachmentFeedbackGenerator(TrainerFeedbackReportGenerator generator)
    {
      _generator = generator;
    }

    public List<Guid> GenerateAttachments()
    {
      return new List<Guid> { _generator.GetFileID() };
    }
  }
}

namespace Veldabex.BizObjects.Mail.PlaceholderFormatters
{
  public delegate string ResourceStringFormat(int languageId, string key, params object[] args);

  public enum MailPlaceholderFormatterTypes { DateTime }

  public static class PlaceholderFormatterFactory
  {
    public static DateTimePlaceholderFormatter GetPlaceholderFormatter(MailPlaceholderFormatterTypes type, ResourceStringFormat resourceStringFormat)
    {
      return new DateTimePlaceholderFormatter(resourceStringFormat);
    }
  }

  public class DateTimePlaceholderFormatter
  {
    private readonly ResourceStringFormat _format;

    public DateTimePlaceholderFormatter(ResourceStringFormat resourceStringFormat)
    {
      _format = resourceStringFormat;
    }

    public string FormatPlaceholderValue(int languageId, DateTime start, DateTime end)
    {
      return _format(languageId, start.Date == end.Date ? "MailTemplate.Placeholder.DateRange.SameDay" : "MailTemplate.Placeholder.DateRange.Days", start, end);
    }
  }
}

namespace Veldabex.Export
{
  public class Exporter
  {
    private readonly Veldabex.Web.UI.AppUser _user;
    private readonly StringBuilder _text = new StringBuilder();
    private string _fileName;

    public Exporter(Veldabex.Web.UI.AppUser user)
    {
      _user = user;
    }

    public void CreateUniqueFile(string name, string extension)
    {
      _fileName = name + extension;
    }

    public void WriteLine(string line)
    {
      _text.Append(line).Append("\n");
    }

    public void WriteDataTable(DataTable table, int startColumn)
    {
      _text.Append(BOFiles.Csv(table, startColumn));
    }

    public Guid? GetFileID()
    {
      return BOFiles.Store(_user.Mandator.Id, _fileName, _text.ToString());
    }
  }

  public class ExcelFileHandler
  {
    public ExcelFileHandler(Stream stream)
    {
      DataStream = stream;
    }

    public string FileName { get; set; }
    public Stream DataStream { get; private set; }

    public void LoadData(DataTable header, DataTable data, Stream stream)
    {
      var bytes = Encoding.UTF8.GetBytes(string.Concat(header.AsEnumerable().Select(r => string.Join(";", r.ItemArray) + "\n")) + BOFiles.Csv(data, 0));
      stream.Write(bytes, 0, bytes.Length);
    }

    public Guid? GetFileID(Guid mandatorId, int userId)
    {
      return BOFiles.Store(mandatorId, FileName, Encoding.UTF8.GetString(((MemoryStream)DataStream).ToArray()));
    }
  }
}

namespace Export.ParticipantList
{
  public static class ParticipantListExportHelper
  {
    public static ParticipantListExporter GetExporterForMandator(Mandator mandator, string title, string info, string logo, string filePrefix, DataTable participants)
    {
      return new ParticipantListExporter { FileName = filePrefix + ".csv", Text = title + "\n" + info + "\n\n" + BOFiles.Csv(participants, 0) };
    }
  }

  public class ParticipantListExporter
  {
    internal string FileName;
    internal string Text;

    public Guid? GetFileID(Guid mandatorId, int userId)
    {
      return BOFiles.Store(mandatorId, FileName, Text);
    }
  }
}
