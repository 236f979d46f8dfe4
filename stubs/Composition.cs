// Stand-in for the platform's mail composition: templates, senders, factories, placeholder combiners and contexts.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using Veldabex.BizObjects.CalendarYearlyCertification;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;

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
    Guid MandatorId { get; }
    IDictionary<string, object> Values { get; }
  }

  public interface IMailFactory<T>
  {
    IDictionary<string, string> CustomPlaceholders(T context);
  }

  public class MailFactory<T> : IMailFactory<T>
  {
    private readonly Dictionary<string, string> _custom = new Dictionary<string, string>();

    public MailFactory(KeyValuePair<string, string>? customPart = null)
    {
      if (customPart.HasValue)
      {
        _custom[customPart.Value.Key] = customPart.Value.Value;
      }
    }

    public virtual IDictionary<string, string> CustomPlaceholders(T context)
    {
      return _custom;
    }
  }

  public class MailTemplate
  {
    public string CodeKey { get; set; }
  }

  public static class RefactoredVeldabexMailMessage
  {
    public static Tuple<string, string, string> GetSubjectBodyAndParentKeyTemplate(Mandator mandator, int languageId, string searchKey, string baseKey)
    {
      var row = FindTemplate(mandator, languageId, searchKey, baseKey);
      if (row == null)
      {
        throw new ApplicationException(string.Format("No mail template '{0}' for language {1}", searchKey, languageId));
      }
      return Tuple.Create(row["subject"].ToString(), row["body"].ToString(), row["parent"].ToString());
    }

    /// <summary>The template of the key, else of its base; in the language, else in the mandator's default language; the mandator's own first.</summary>
    internal static DataRow FindTemplate(Mandator mandator, int languageId, string key, string baseKey)
    {
      return Sql.Row(@"select subject, body, coalesce(base_codekey, codekey) as parent from mail_templates
        where codekey in (@p1, coalesce(@p4::text, (select base_codekey from mail_templates where codekey = @p1 and base_codekey is not null limit 1)))
          and (mandator_id = @p0 or mandator_id is null) and language_id in (@p2, @p3)
        order by codekey = @p1 desc, language_id = @p2 desc, mandator_id nulls last limit 1", mandator.Id, key, languageId, mandator.DefaultLanguageId, baseKey);
    }
  }

  public class MailRecipient
  {
    public MailRecipient()
    {
    }

    public MailRecipient(UserBasicDetails user)
    {
      UserId = user.UserId ?? 0;
      FirstName = user.FirstName;
      LastName = user.LastName;
      Email = user.BusinessEmail;
      LanguageId = user.LanguageId;
    }

    public int UserId { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public int LanguageId { get; set; }
  }

  /// <summary>Fills the template of the key for the recipient and queues the mail in the mails table for EmailJob.</summary>
  public class CoordinatedMailSender
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private readonly string _key;
    private readonly IMailContext _context;
    private readonly IMessagePlaceholderCombiner _combiner;
    private readonly string _fromAddress;
    private readonly Guid? _sourceId;
    protected string Subject, Body, RecipientEmail;

    public CoordinatedMailSender(string key, IMailContext context, IMessagePlaceholderCombiner placeholderCombiner, Guid? sourceId = null, string fromAddress = null)
    {
      _key = key;
      _context = context;
      _combiner = placeholderCombiner;
      _fromAddress = fromAddress;
      _sourceId = sourceId;
    }

    public virtual Result SendEmail(MailRecipient recipient, string cc = null, int? recipientUserId = null, int? affectedExecutingUserId = null, string bcc = null, IMailAttachmentGenerator attachmentGenerator = null)
    {
      var mandator = BOMandator.GetMandator(_context.MandatorId);
      var userId = recipientUserId ?? recipient.UserId;
      var address = new[] { RecipientEmail, recipient.Email, _combiner.Combine("{mailTo}", false).Replace("{mailTo}", ""), Sql.Scalar("select email from users where id = @p0", userId) as string }.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a));
      var template = Subject != null && Body != null ? null : RefactoredVeldabexMailMessage.FindTemplate(mandator, recipient.LanguageId, _key, null);
      if (template == null && (Subject == null || Body == null))
      {
        return Fail(string.Format("No mail template '{0}' for language {1}", _key, recipient.LanguageId));
      }
      if (address == null)
      {
        return Fail(string.Format("No mail address for '{0}' to user {1}", _key, userId));
      }
      object copy, sourceId;
      _context.Values.TryGetValue("mailCC", out copy);
      _context.Values.TryGetValue("sourceId", out sourceId);
      var body = Regex.Replace(Body ?? template["body"].ToString(), @"\[START_ENTRY\].*?\[END_ENTRY\]", "", RegexOptions.Singleline);
      var attachments = attachmentGenerator == null ? null : attachmentGenerator.GenerateAttachments();
      if (attachmentGenerator is TrainingActionAttachmentFeedbackGenerator)
      {
        body = body.Replace("{attachmentFeedbackResult}", BOFiles.SelectFile(attachments[0])["filename"].ToString());
      }
      var dateFormat = mandator.ResourceString(recipient.LanguageId, "ShortDateFormatString");
      Sql.Run("insert into mails (mandator_id, codekey, user_id, source_id, mailTo, mailFrom, mailCC, mailBCC, subject, body, attachmentIds) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)",
        mandator.Id, _key, userId, _sourceId ?? sourceId as Guid?, address, _fromAddress, cc ?? copy as string, bcc, _combiner.Combine(Subject ?? template["subject"].ToString(), false, dateFormat),
        _combiner.Combine(body, true, dateFormat), attachments == null ? null : string.Join(",", attachments));
      return Result.Ok();
    }

    private static Result Fail(string message)
    {
      log.Warn(message);
      return Result.Fail(message);
    }
  }

  public class DataExchangeMailFactory : MailFactory<DataExchangeContext>
  {
    public CoordinatedMailSender GetMailSender(string codeKey, DataExchangeContext dataExchangeContext)
    {
      return new CoordinatedMailSender(codeKey, dataExchangeContext, new MessagePlaceholderCombiner<DataExchangeContext>(dataExchangeContext, this, new ActionExecutingUser()));
    }
  }

  public class RequalificationNotificationMailFactory : MailFactory<IRequalificationNotificationContext>
  {
  }

  public class ModuleItemExpirationMailFactory : MailFactory<IModuleItemExpirationContext>
  {
  }

  public class QualificationNotificationMailFactory : MailFactory<IQualificationNotificationContext>
  {
  }

  public class UserRatingMailFactory : MailFactory<IUserRatingContext>
  {
    public UserRatingMailFactory(bool useGlobalUserRatingKey)
    {
    }
  }

  public class ModuleMailFactory : MailFactory<IModuleNotificationContext>
  {
  }

  public class YearStatusResetMailFactory : MailFactory<IYearStatusResetContext>
  {
  }

  public class CalendarYearlyBeginMailFactory : MailFactory<CalendarYearlyBeginContext>
  {
  }

  public class AppointmentsReminderMailFactory : MailFactory<IAppointmentsReminderContext>
  {
  }

  public class TrainingNotificationMailFactory : MailFactory<ITrainingNotificationContext>
  {
    public TrainingNotificationMailFactory()
    {
    }

    private readonly bool _sendToManyReceivers;

    public TrainingNotificationMailFactory(KeyValuePair<string, string>? customPart, bool sendToManyReceivers) : base(customPart)
    {
      _sendToManyReceivers = sendToManyReceivers;
    }

    /// <summary>A mail to many receivers goes to the recipients that the mandator's settings name for training status mails.</summary>
    public override IDictionary<string, string> CustomPlaceholders(ITrainingNotificationContext context)
    {
      var placeholders = new Dictionary<string, string>(base.CustomPlaceholders(context));
      if (_sendToManyReceivers)
      {
        placeholders["mailTo"] = BOMandator.GetMandator(context.MandatorId).GetSetting("TrainingStatusMailRecipients");
      }
      return placeholders;
    }
  }

  public class TrainingTitleNotificationMailFactory : MailFactory<ITrainingTitleNotificationContext>
  {
    public TrainingTitleNotificationMailFactory(KeyValuePair<string, string>? customPart, bool sendToManyReceivers, bool useTitleKey) : base(customPart)
    {
    }
  }
}

namespace Veldabex.BizObjects.Mail.Placeholders
{
  public interface IMessagePlaceholderCombiner
  {
    string Combine(string text, bool isBody, string dateFormat = null);
  }

  /// <summary>Fills {placeholders} from the context's values by name, dates in the given format, and the factory's custom ones; unknown ones stay.</summary>
  public class MessagePlaceholderCombiner<T> : IMessagePlaceholderCombiner where T : IMailContext
  {
    private readonly Dictionary<string, object> _values;
    private readonly List<string> _forced = new List<string>();

    public MessagePlaceholderCombiner(T context, IMailFactory<T> factory, ActionExecutingUser actionExecutingUser)
    {
      _values = new Dictionary<string, object>(context.Values, StringComparer.OrdinalIgnoreCase);
      foreach (var custom in factory.CustomPlaceholders(context))
      {
        _values[custom.Key] = custom.Value;
      }
    }

    /// <summary>The placeholder goes into the body even where the template lacks it.</summary>
    public void ForcePlaceholder(string placeholder)
    {
      _forced.Add(placeholder);
    }

    public string Combine(string text, bool isBody, string dateFormat = null)
    {
      if (isBody)
      {
        text += string.Concat(_forced.Where(f => !text.Contains("{" + f + "}")).Select(f => Environment.NewLine + "{" + f + "}"));
      }
      object value;
      return Regex.Replace(text, @"\{(\w+)\}", m => !_values.TryGetValue(m.Groups[1].Value, out value) ? m.Value
        : value is DateTime ? ((DateTime)value).ToString(dateFormat, CultureInfo.InvariantCulture) : Convert.ToString(value));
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
      Subject = subject;
      Body = body;
      RecipientEmail = recipientEmail;
    }
  }
}

namespace Veldabex.BizObjects.Mail.AttachmentGenerators
{
  public interface IMailAttachmentGenerator
  {
    List<Guid> GenerateAttachments();
  }

  public class FixedFileListAttachmentGenerator : IMailAttachmentGenerator
  {
    private readonly List<Guid> _fileIds;

    public FixedFileListAttachmentGenerator(List<Guid> fileIds)
    {
      _fileIds = fileIds;
    }

    public List<Guid> GenerateAttachments()
    {
      return _fileIds;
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
  /// <summary>A context's values by name: the constructor's arguments, and the properties of the objects among them.</summary>
  public abstract class MailContext : IMailContext
  {
    protected MailContext(Guid mandatorId, params object[] namesAndValues)
    {
      MandatorId = mandatorId;
      for (int i = 0; i < namesAndValues.Length; i += 2)
      {
        Add((string)namesAndValues[i], namesAndValues[i + 1], 0);
      }
    }

    public Guid MandatorId { get; private set; }
    public IDictionary<string, object> Values { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    private void Add(string name, object value, int depth)
    {
      if (value == null || value is string || value.GetType().IsValueType)
      {
        if (!Values.ContainsKey(name))
        {
          Values[name] = value;
        }
      }
      else if (depth < 2)
      {
        foreach (var property in value.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
        {
          Add(property.Name, property.GetValue(value), depth + 1);
        }
      }
    }
  }

  public class AffectedUser
  {
    public AffectedUser(int userId, string logon, string lastname, string firstname, int languageId, string email = null, Guid mandatorId = default(Guid), Gender gender = default(Gender))
    {
      UserId = userId;
      Logon = logon;
      Lastname = lastname;
      Firstname = firstname;
      LanguageId = languageId;
      Email = email;
    }

    public int UserId { get; }
    public string Logon { get; }
    public string Firstname { get; }
    public string Lastname { get; }
    public string Email { get; }
    public int LanguageId { get; }
  }

  public class ExecutingUser
  {
    public ExecutingUser(int userId, string logon, string lastname, string firstname, int languageId, string email, Guid mandatorId)
    {
    }
  }

  public class EntryStamp
  {
    public EntryStamp(string timestamp, string newEntries, string changedEntries, string modifiedEntries)
    {
      Timestamp = timestamp;
      NewEntries = newEntries;
      ChangedEntries = changedEntries;
      ModifiedEntries = modifiedEntries;
    }

    public string Timestamp { get; }
    public string NewEntries { get; }
    public string ChangedEntries { get; }
    public string ModifiedEntries { get; }
  }

  public class AreaLink
  {
  }

  public class PostingLink
  {
  }

  public class DataExchangeContext : MailContext
  {
    public DataExchangeContext(AreaLink areaLink, PostingLink postingLink, AffectedUser affectedUser, ExecutingUser executingUser, EntryStamp entryStamp, Guid mandatorId)
      : base(mandatorId, "affectedUser", affectedUser, "entryStamp", entryStamp)
    {
    }
  }

  public interface IRequalificationNotificationContext : IMailContext
  {
  }

  public class RequalificationNotificationContext : MailContext, IRequalificationNotificationContext
  {
    public RequalificationNotificationContext(Guid itemId, string itemName, Guid mandatorId, string mandatorName, int educationTime, string qualification, DateTime? requalificationDate, int userId, UserBasicDetails user)
      : base(mandatorId, "itemId", itemId, "itemName", itemName, "mandatorName", mandatorName, "educationTime", educationTime, "qualification", qualification,
          "requalificationDate", requalificationDate, "userId", userId, "user", user)
    {
    }
  }

  public interface IModuleItemExpirationContext : IMailContext
  {
  }

  public class ModuleItemExpirationContext : MailContext, IModuleItemExpirationContext
  {
    public ModuleItemExpirationContext(string name, string days, string weeks, string expDate, string overrideExpDate, Guid itemId, Guid mandatorId, int userId, DateTime? executionDate = null, DateTime? certificationStartDate = null, DateTime? certificationEndDate = null)
      : base(mandatorId, "name", name, "days", days, "weeks", weeks, "expDate", expDate, "overrideExpDate", overrideExpDate, "itemId", itemId, "userId", userId,
          "executionDate", executionDate, "certificationStartDate", certificationStartDate, "certificationEndDate", certificationEndDate)
    {
    }
  }

  public interface IQualificationNotificationContext : IMailContext
  {
  }

  /// <summary>The managers' addresses (mailCC) get the mail in copy.</summary>
  public class QualificationNotificationContext : MailContext, IQualificationNotificationContext
  {
    public QualificationNotificationContext(Guid mandatorId, string currentEducationTime, string targetTime, string qualificationCurrentMinTime, string deltaTime, int currentYear, int followingYear, string qualificationName, string internalId, string managerEmails, UserBasicDetails userBasicDetails)
      : base(mandatorId, "currentEducationTime", currentEducationTime, "targetTime", targetTime, "qualificationCurrentMinTime", qualificationCurrentMinTime, "deltaTime", deltaTime,
          "currentYear", currentYear, "followingYear", followingYear, "qualificationName", qualificationName, "internalId", internalId, "mailCC", managerEmails, "user", userBasicDetails)
    {
    }
  }

  public interface IUserRatingContext : IMailContext
  {
  }

  public class UserRatingContext : MailContext, IUserRatingContext
  {
    public UserRatingContext(string link, string title, Guid mandatorId, Guid itemId, UserBasicDetails user, Guid sourceId)
      : base(mandatorId, "link", link, "title", title, "itemId", itemId, "user", user, "sourceId", sourceId)
    {
    }
  }

  public interface IModuleNotificationContext : IMailContext
  {
  }

  public class ModuleNotificationContext : MailContext, IModuleNotificationContext
  {
    public ModuleNotificationContext(string title, string status, string availableFrom, string availableTo, Guid moduleId, AffectedUser affectedUser, Guid mandatorId)
      : base(mandatorId, "title", title, "status", status, "availableFrom", availableFrom, "availableTo", availableTo, "moduleId", moduleId, "affectedUser", affectedUser)
    {
    }
  }

  public interface IYearStatusResetContext : IMailContext
  {
  }

  public class YearStatusResetContext : MailContext, IYearStatusResetContext
  {
    public YearStatusResetContext(string itemName, Guid itemId, Guid mandatorId, string mandatorName, int userId, int educationTime)
      : base(mandatorId, "itemName", itemName, "itemId", itemId, "mandatorName", mandatorName, "userId", userId, "educationTime", educationTime)
    {
    }
  }

  public interface IAppointmentsReminderContext : IMailContext
  {
  }

  public class AppointmentsReminderContext : MailContext, IAppointmentsReminderContext
  {
    public AppointmentsReminderContext(string echoTemplate, DateTime? assignedOn, DateTime? deadline, string url, string seminarUrl, string courseUrl, string referenceNumber, Guid mandatorId, UserBasicDetails affectedUser, DateTime now)
      : base(mandatorId, "echoTemplate", echoTemplate, "assignedOn", assignedOn, "deadline", deadline, "url", url, "seminarUrl", seminarUrl, "courseUrl", courseUrl,
          "referenceNumber", referenceNumber, "affectedUser", affectedUser, "now", now)
    {
    }
  }

  public interface ITrainingNotificationContext : IMailContext
  {
  }

  public class TrainingNotificationContext : MailContext, ITrainingNotificationContext
  {
    public TrainingNotificationContext(string title, string start, string end, string startOnly, string endOnly, string dateRangeFormatted, string weekCount, Guid trainingId, Guid mandatorId, int systemUserId, DateTime? dateFilter, Guid sourceId, Guid? organizerId, BOTrainingAction.Training training, string dateRange)
      : base(mandatorId, "title", title, "start", start, "end", end, "startOnly", startOnly, "endOnly", endOnly, "dateRangeFormatted", dateRangeFormatted, "weekCount", weekCount,
          "trainingId", trainingId, "dateFilter", dateFilter, "organizerId", organizerId, "dateRange", dateRange, "training", training)
    {
    }
  }

  public interface ITrainingTitleNotificationContext : IMailContext
  {
  }

  public class TrainingTitleNotificationContext : MailContext, ITrainingTitleNotificationContext
  {
    public TrainingTitleNotificationContext(string titleForLearners, string tag, Guid titleId, Guid mandatorId, int systemUserId)
      : base(mandatorId, "titleForLearners", titleForLearners, "tag", tag, "titleId", titleId)
    {
    }
  }

  public class CalendarYearlyBeginContext : MailContext
  {
    public CalendarYearlyBeginContext(CalendarYearlyCertificationBegin begin, Guid mandatorId)
      : base(mandatorId, "begin", begin)
    {
    }
  }
}
