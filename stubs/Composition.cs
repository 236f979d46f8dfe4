// Stand-in for the platform's mail composition: templates, senders, factories, placeholder combiners and contexts.
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.CalendarYearlyCertification;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.ItemBooking
{
  public class ActionExecutingUser
  {
  }
}

namespace Veldabex.BizObjects.Mail
{
  public interface IMailContext
  {
  }

  public interface IMailFactory<T>
  {
  }

  public class MailTemplate
  {
    public string CodeKey { get; set; }
  }

  public static class RefactoredVeldabexMailMessage
  {
    public static Tuple<string, string, string> GetSubjectBodyAndParentKeyTemplate(Mandator mandator, int languageId, string searchKey, string baseKey)
    {
      throw new NotImplementedException();
    }
  }

  public class MailRecipient
  {
    public MailRecipient()
    {
    }

    public MailRecipient(UserBasicDetails user)
    {
      throw new NotImplementedException();
    }

    public int UserId { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public int LanguageId { get; set; }
  }

  public class CoordinatedMailSender
  {
    public CoordinatedMailSender(string key, IMailContext context, IMessagePlaceholderCombiner placeholderCombiner, Guid? sourceId = null, string fromAddress = null)
    {
      throw new NotImplementedException();
    }

    public virtual Result SendEmail(MailRecipient recipient, string cc = null, int? recipientUserId = null, int? affectedExecutingUserId = null, string bcc = null, IMailAttachmentGenerator attachmentGenerator = null)
    {
      throw new NotImplementedException();
    }
  }

  public class DataExchangeMailFactory : IMailFactory<DataExchangeContext>
  {
    public CoordinatedMailSender GetMailSender(string codeKey, DataExchangeContext dataExchangeContext)
    {
      throw new NotImplementedException();
    }
  }

  public class RequalificationNotificationMailFactory : IMailFactory<IRequalificationNotificationContext>
  {
  }

  public class ModuleItemExpirationMailFactory : IMailFactory<IModuleItemExpirationContext>
  {
  }

  public class QualificationNotificationMailFactory : IMailFactory<IQualificationNotificationContext>
  {
  }

  public class UserRatingMailFactory : IMailFactory<IUserRatingContext>
  {
    public UserRatingMailFactory(bool useGlobalUserRatingKey)
    {
      throw new NotImplementedException();
    }
  }

  public class ModuleMailFactory : IMailFactory<IModuleNotificationContext>
  {
  }

  public class YearStatusResetMailFactory : IMailFactory<IYearStatusResetContext>
  {
  }

  public class CalendarYearlyBeginMailFactory : IMailFactory<CalendarYearlyBeginContext>
  {
  }

  public class AppointmentsReminderMailFactory : IMailFactory<IAppointmentsReminderContext>
  {
  }

  public class TrainingNotificationMailFactory : IMailFactory<ITrainingNotificationContext>
  {
    public TrainingNotificationMailFactory()
    {
    }

    public TrainingNotificationMailFactory(KeyValuePair<string, string>? customPart, bool sendToManyReceivers)
    {
      throw new NotImplementedException();
    }
  }

  public class TrainingTitleNotificationMailFactory : IMailFactory<ITrainingTitleNotificationContext>
  {
    public TrainingTitleNotificationMailFactory(KeyValuePair<string, string>? customPart, bool sendToManyReceivers, bool useTitleKey)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.Mail.Placeholders
{
  public interface IMessagePlaceholderCombiner
  {
  }

  public class MessagePlaceholderCombiner<T> : IMessagePlaceholderCombiner
  {
    public MessagePlaceholderCombiner(T context, IMailFactory<T> factory, ActionExecutingUser actionExecutingUser)
    {
      throw new NotImplementedException();
    }

    public void ForcePlaceholder(string placeholder)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.Mail.Senders
{
  public class CustomSubjectBodyMailSender : CoordinatedMailSender
  {
    public CustomSubjectBodyMailSender(string key, IMailContext context, IMessagePlaceholderCombiner placeholderCombiner, string subject, string body, string recipientEmail, string fromAddress, Guid? sourceId)
      : base(key, context, placeholderCombiner, sourceId, fromAddress)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.Mail.AttachmentGenerators
{
  public interface IMailAttachmentGenerator
  {
  }

  public class FixedFileListAttachmentGenerator : IMailAttachmentGenerator
  {
    public FixedFileListAttachmentGenerator(List<Guid> fileIds)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.Mail.MailTagProcessors
{
  internal class MailTagProcessor
  {
  }
}

namespace Veldabex.BizObjects.Mail.UserSummary
{
  internal class UserSummaryBuilder
  {
  }
}

namespace Veldabex.BizObjects.Mail.ContextData
{
  public class AffectedUser
  {
    public AffectedUser(int userId, string logon, string lastname, string firstname, int languageId, string email = null, Guid mandatorId = default(Guid), Gender gender = default(Gender))
    {
      throw new NotImplementedException();
    }

    public int UserId { get; }
    public string Firstname { get; }
    public string Lastname { get; }
    public string Email { get; }
    public int LanguageId { get; }
  }

  public class ExecutingUser
  {
    public ExecutingUser(int userId, string logon, string lastname, string firstname, int languageId, string email, Guid mandatorId)
    {
      throw new NotImplementedException();
    }
  }

  public class EntryStamp
  {
    public EntryStamp(string timestamp, string newEntries, string changedEntries, string modifiedEntries)
    {
      throw new NotImplementedException();
    }
  }

  public class AreaLink
  {
  }

  public class PostingLink
  {
  }

  public class DataExchangeContext : IMailContext
  {
    public DataExchangeContext(AreaLink areaLink, PostingLink postingLink, AffectedUser affectedUser, ExecutingUser executingUser, EntryStamp entryStamp, Guid mandatorId)
    {
      throw new NotImplementedException();
    }
  }

  public interface IRequalificationNotificationContext : IMailContext
  {
  }

  public class RequalificationNotificationContext : IRequalificationNotificationContext
  {
    public RequalificationNotificationContext(Guid itemId, string itemName, Guid mandatorId, string mandatorName, int educationTime, string qualification, DateTime? requalificationDate, int userId, UserBasicDetails user)
    {
      throw new NotImplementedException();
    }
  }

  public interface IModuleItemExpirationContext : IMailContext
  {
  }

  public class ModuleItemExpirationContext : IModuleItemExpirationContext
  {
    public ModuleItemExpirationContext(string name, string days, string weeks, string expDate, string overrideExpDate, Guid itemId, Guid mandatorId, int userId, DateTime? executionDate = null, DateTime? certificationStartDate = null, DateTime? certificationEndDate = null)
    {
      throw new NotImplementedException();
    }
  }

  public interface IQualificationNotificationContext : IMailContext
  {
  }

  public class QualificationNotificationContext : IQualificationNotificationContext
  {
    public QualificationNotificationContext(Guid mandatorId, string currentEducationTime, string targetTime, string qualificationCurrentMinTime, string deltaTime, int currentYear, int followingYear, string qualificationName, string internalId, string managerEmails, UserBasicDetails userBasicDetails)
    {
      throw new NotImplementedException();
    }
  }

  public interface IUserRatingContext : IMailContext
  {
  }

  public class UserRatingContext : IUserRatingContext
  {
    public UserRatingContext(string link, string title, Guid mandatorId, Guid itemId, UserBasicDetails user, Guid sourceId)
    {
      throw new NotImplementedException();
    }
  }

  public interface IModuleNotificationContext : IMailContext
  {
  }

  public class ModuleNotificationContext : IModuleNotificationContext
  {
    public ModuleNotificationContext(string title, string status, string availableFrom, string availableTo, Guid moduleId, AffectedUser affectedUser, Guid mandatorId)
    {
      throw new NotImplementedException();
    }
  }

  public interface IYearStatusResetContext : IMailContext
  {
  }

  public class YearStatusResetContext : IYearStatusResetContext
  {
    public YearStatusResetContext(string itemName, Guid itemId, Guid mandatorId, string mandatorName, int userId, int educationTime)
    {
      throw new NotImplementedException();
    }
  }

  public interface IAppointmentsReminderContext : IMailContext
  {
  }

  public class AppointmentsReminderContext : IAppointmentsReminderContext
  {
    public AppointmentsReminderContext(string echoTemplate, DateTime? assignedOn, DateTime? deadline, string url, string seminarUrl, string courseUrl, string referenceNumber, Guid mandatorId, UserBasicDetails affectedUser, DateTime now)
    {
      throw new NotImplementedException();
    }
  }

  public interface ITrainingNotificationContext : IMailContext
  {
  }

  public class TrainingNotificationContext : ITrainingNotificationContext
  {
    public TrainingNotificationContext(string title, string start, string end, string startOnly, string endOnly, string dateRangeFormatted, string weekCount, Guid trainingId, Guid mandatorId, int systemUserId, DateTime? dateFilter, Guid sourceId, Guid? organizerId, BOTrainingAction.Training training, string dateRange)
    {
      throw new NotImplementedException();
    }
  }

  public interface ITrainingTitleNotificationContext : IMailContext
  {
  }

  public class TrainingTitleNotificationContext : ITrainingTitleNotificationContext
  {
    public TrainingTitleNotificationContext(string titleForLearners, string tag, Guid titleId, Guid mandatorId, int systemUserId)
    {
      throw new NotImplementedException();
    }
  }

  public class CalendarYearlyBeginContext : IMailContext
  {
    public CalendarYearlyBeginContext(CalendarYearlyCertificationBegin begin, Guid mandatorId)
    {
      throw new NotImplementedException();
    }
  }
}
