// Stand-in for the product's trainings, trainer feedback, placeholder formatters and file exporters.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Mail.PlaceholderFormatters;
using Veldabex.BizObjects.Tas.Export;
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

    public static string GetNotificationTypeStringList(string notifications)
    {
      throw new NotImplementedException();
    }

    public static void InitializeTrainingNotifications(Guid mandatorId, WorkflowType workflowType, string notifications, bool multiMandator)
    {
      throw new NotImplementedException();
    }

    public static DataTable HandleTrainingNotifications(Guid mandatorId, WorkflowType workflowType, int seatsWeeks, int participantsListDays,
      int autoReleaseWarningWeeks, int bookedParticipantsWeeks, int trainerInfoWeeks, int feedbackReminder, int preconditionsNotMetFirstWeeks,
      int preconditionsNotMetLastWeeks, bool requireParticipationForPoll, DateTime? eventFeedbackStartDate)
    {
      throw new NotImplementedException();
    }

    public static void NotificationHandled(Guid trainingId, NotificationType type, NotificationAction action, bool requireParticipationForPoll)
    {
      throw new NotImplementedException();
    }

    public static void NotificationHandledMandator(Guid trainingId, Guid mandatorId, NotificationType type)
    {
      throw new NotImplementedException();
    }

    public static DataTable GetTrainingEventUserList(Veldabex.Web.UI.AppUser user, Guid mandatorId, bool multiMandator, Guid trainingId,
      string nameFilter, string orgUnitFilter, EmailFilterValues emailFilter, BookingFilterValues bookingFilter, string roleFilter,
      string statusFilter, PreconditionFilterValues preconditionFilter, AttendanceFilterValues attendanceFilter,
      CreditpointsFilterValues creditpointsFilter, CertificateFilterValues certificateFilter, ExpectationFilterValues expectationFilter,
      YesNo waitingList, bool includeInactive, string filter1, string filter2, string filter3, string filter4, int sortColumn,
      int pageIndex, int pageSize, ref int total)
    {
      throw new NotImplementedException();
    }

    public static DataRow Select(Guid mandatorId, Guid trainingId)
    {
      throw new NotImplementedException();
    }

    public static DataRow SelectTitle(Guid trainingTitleId)
    {
      throw new NotImplementedException();
    }

    public static DataTable SelectSeatCounts(Guid? mandatorId, Guid? orgUnitId, Guid trainingId, bool onlyMandator, bool multiMandator)
    {
      throw new NotImplementedException();
    }

    public static void SetTrainingMandatorReleasedSeats(Guid trainingId, Guid mandatorId, int seats)
    {
      throw new NotImplementedException();
    }

    public static void SetTrainingOrgUnitReleasedSeats(Guid trainingId, Guid orgUnitId, int seats)
    {
      throw new NotImplementedException();
    }

    public static DataTable GetUsersForTrainingTestStatus(Guid trainingId, Guid mandatorId, bool forTrainer, int languageId)
    {
      throw new NotImplementedException();
    }

    public static DataTable BuildParticipantsList(int userId, BOUser.SortSpec sort, Guid mandatorId, Mandator mandator, int languageId,
      Guid trainingId, bool flag1, bool flag2, string filter1, bool flag3, string filter2, bool flag4, string filter3,
      WorkflowType workflowType, bool flag5)
    {
      throw new NotImplementedException();
    }

    public static List<string> BuildTrainersList(Guid trainingId, string separator)
    {
      throw new NotImplementedException();
    }

    public static DataTable GetTrainingUsersFeedbackStatus(Guid trainingId, Guid mandatorId, bool allUsers, NotificationType type, bool requireParticipationForPoll)
    {
      throw new NotImplementedException();
    }

    public static DataTable GetUsersForTrainingStartNotifications(Guid trainingId, Guid mandatorId, string key, string msTeamsKey, string localKey)
    {
      throw new NotImplementedException();
    }

    public static DataTable GetUsersForTrainingActive(Guid mandatorId, Guid trainingId)
    {
      throw new NotImplementedException();
    }

    public static DataTable GetTrainingUsersEventFeedbackStatus(Guid trainingId, NotificationType type)
    {
      throw new NotImplementedException();
    }

    public static bool HasTrainerAssigned(Guid trainingId)
    {
      throw new NotImplementedException();
    }

    public static DataTable GetUsersForTrainingTitleReservedUserNotifications(List<Guid> trainingTitleIds)
    {
      throw new NotImplementedException();
    }
  }

  public class BOTrainingAction
  {
    public enum ActionType { Release }

    public class Training
    {
      public Training(DataRow row, BOTraining.WorkflowType workflowType)
      {
        throw new NotImplementedException();
      }
    }

    public BOTrainingAction(Mandator mandator, Veldabex.Web.UI.AppUser user, ActionType action, Dictionary<int, Guid?> users, Training training,
      bool flag1, bool flag2, bool flag3, bool flag4)
    {
      throw new NotImplementedException();
    }

    public string UrlRoot { get; set; }
    public List<Guid> AttachmentFileIDs { get; } = new List<Guid>();
    public List<string> AttachmentFileNames { get; } = new List<string>();
    public Guid? AttachmentFileIDExpectationsList { get; set; }
    public Guid? AttachmentFileIDParticipantsList { get; set; }
    public Guid? AttachmentFileIDOvernighList { get; set; }

    public void ExecuteAction()
    {
      throw new NotImplementedException();
    }

    public static DataTable CreateExpectationsList(Veldabex.Web.UI.AppUser user, Guid trainingId, DataRow training, ref string appendix)
    {
      throw new NotImplementedException();
    }

    public static Dictionary<string, DataTable> CreateOvernightList(Veldabex.Web.UI.AppUser user, Guid trainingId, DataRow training,
      DataTable participants, out string filterValue, out string infoMessage)
    {
      throw new NotImplementedException();
    }

    public static bool HasMetPreconditions(Guid trainingId, int userId)
    {
      throw new NotImplementedException();
    }

    public static string FillFailedPreconditions(Guid mandatorId, Guid trainingId, int userId)
    {
      throw new NotImplementedException();
    }
  }

  public static class BOTrainers
  {
    public static List<TrainerFeedbackData> GetTrainingFeedbackStatusPerTrainer(Guid trainingId, Guid mandatorId, bool onlyActive, BOTraining.NotificationType type)
    {
      throw new NotImplementedException();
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
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.Configuration
{
  public class TrainingMailSettings
  {
    public TrainingMailSettings(Func<string, string> getSetting)
    {
      throw new NotImplementedException();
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
    public TrainerFeedbackReportGenerator(TrainerFeedbackParameters parameters, IDataLayer dataLayer)
    {
      throw new NotImplementedException();
    }

    public Guid GetFileID()
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.Mail.AttachmentGenerators
{
  public class TrainingActionAttachmentFeedbackGenerator : IMailAttachmentGenerator
  {
    public TrainingActionAttachmentFeedbackGenerator(TrainerFeedbackReportGenerator generator)
    {
      throw new NotImplementedException();
    }

    public List<Guid> GenerateAttachments()
    {
      throw new NotImplementedException();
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
      throw new NotImplementedException();
    }
  }

  public class DateTimePlaceholderFormatter
  {
    public DateTimePlaceholderFormatter(ResourceStringFormat resourceStringFormat)
    {
      throw new NotImplementedException();
    }

    public string FormatPlaceholderValue(int languageId, DateTime start, DateTime end)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.Export
{
  public class Exporter
  {
    public Exporter(Veldabex.Web.UI.AppUser user)
    {
      throw new NotImplementedException();
    }

    public void CreateUniqueFile(string name, string extension)
    {
      throw new NotImplementedException();
    }

    public void WriteLine(string line)
    {
      throw new NotImplementedException();
    }

    public void WriteDataTable(DataTable table, int startColumn)
    {
      throw new NotImplementedException();
    }

    public Guid? GetFileID()
    {
      throw new NotImplementedException();
    }
  }

  public class ExcelFileHandler
  {
    public ExcelFileHandler(Stream stream)
    {
      throw new NotImplementedException();
    }

    public string FileName { get; set; }
    public Stream DataStream { get; private set; }

    public void LoadData(DataTable header, DataTable data, Stream stream)
    {
      throw new NotImplementedException();
    }

    public Guid? GetFileID(Guid mandatorId, int userId)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Export.ParticipantList
{
  public static class ParticipantListExportHelper
  {
    public static ParticipantListExporter GetExporterForMandator(Mandator mandator, string title, string info, string logo, string filePrefix, DataTable participants)
    {
      throw new NotImplementedException();
    }
  }

  public class ParticipantListExporter
  {
    public Guid? GetFileID(Guid mandatorId, int userId)
    {
      throw new NotImplementedException();
    }
  }
}
