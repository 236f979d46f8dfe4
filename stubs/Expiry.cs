// Stand-in for the product's item expiry, year status reset, calendar yearly certification and recertification cache.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.CalendarYearlyCertification;
using Veldabex.BizObjects.Tas.Export;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
  public static class BOExpiredItems
  {
    [Flags]
    public enum ExpirationAction
    {
      OverrideAlert = 1,
      FinalAlert = 2,
      MarkExpired = 4,
      ResetItemStatusAndRemoveItemDocuments = 8,
      CalendarYearlyFirstReminder = 16,
      CalendarYearlySecondReminder = 32,
      CalendarYearlyEnded = 64
    }

    public static void JobStartUserItemAssignment(Guid? mandatorId)
    {
      Sql.Run(@"insert into user_item_assignments (user_id, item_id, module_id)
        select distinct ui.user_id, mi.item_id, mi.module_id from user_items ui join module_items mi on mi.module_id = ui.module_id join modules m on m.id = mi.module_id
        where (@p0::uuid is null or m.mandator_id = @p0)
          and not exists (select 1 from user_items x where x.user_id = ui.user_id and x.item_id = mi.item_id and x.module_id = mi.module_id)", mandatorId);
    }

    public static void JobProcessUserItemAssignment()
    {
      Sql.Run(@"insert into user_items (user_id, item_id, module_id) select user_id, item_id, module_id from user_item_assignments where processed is null;
        update user_item_assignments set processed = localtimestamp where processed is null");
    }

    public static void JobUnassignUserItemAssignment(Guid? mandatorId)
    {
      Sql.Run(@"delete from user_items ui using modules m where m.id = ui.module_id and (@p0::uuid is null or m.mandator_id = @p0)
        and not exists (select 1 from module_items mi where mi.module_id = ui.module_id and mi.item_id = ui.item_id)", mandatorId);
    }

    public static void JobRemoveDuplicatesUserItemAssignment(Guid? mandatorId)
    {
      Sql.Run(@"delete from user_items ui using items i where i.id = ui.item_id and (@p0::uuid is null or i.mandator_id = @p0)
        and exists (select 1 from user_items d where d.user_id = ui.user_id and d.item_id = ui.item_id and d.module_id is not distinct from ui.module_id and d.ctid < ui.ctid)", mandatorId);
    }

    public static void JobUpdateUserItemCertificationPeriod(Guid? mandatorId)
    {
      Sql.Run(@"update user_items ui set expirationDate = ui.certifiedDate + make_interval(months => i.certificationMonths), overrideAlertSentDate = null, overrideFinalAlertSentDate = null
        from items i where i.id = ui.item_id and i.certificationType = @p1 and (@p0::uuid is null or i.mandator_id = @p0)
          and ui.expirationDate is distinct from ui.certifiedDate + make_interval(months => i.certificationMonths)", mandatorId, (int)CertificationType.Periodic);
    }

    public static void JobUpdateUserItemCertificationHistory(Guid? mandatorId)
    {
      Sql.Run(@"insert into certification_history select ui.user_id, ui.item_id, ui.certifiedDate, ui.expirationDate from user_items ui join items i on i.id = ui.item_id
        where ui.expirationDate is not null and (@p0::uuid is null or i.mandator_id = @p0)
          and not exists (select 1 from certification_history h where h.user_id = ui.user_id and h.item_id = ui.item_id and h.certifiedDate = ui.certifiedDate)", mandatorId);
    }

    public static void UpdateQuotaCalculation()
    {
      Sql.Run(@"delete from learning_status_quota;
        insert into learning_status_quota select item_id, (count(*) filter (where status = @p0))::int, count(*)::int from user_items group by item_id", (int)ProgressState.passed);
    }

    public static void ActivateReadyForNewScore(int userId, Guid itemId)
    {
      Sql.Run("update user_items set readyForNewScore = true where user_id = @p0 and item_id = @p1", userId, itemId);
    }

    public static DataTable GetUsersItemsForRecertificationNotification(Guid? mandatorId)
    {
      return Sql.Table(@"with done as (delete from user_item_assignments a using items i where i.id = a.item_id and a.processed is not null and (@p0::uuid is null or i.mandator_id = @p0) returning a.*)
        select i.mandator_id, i.id as item_id, d.user_id, i.itemType_id, u.language_id, i.title,
          coalesce(ui.expirationDate, d.processed + make_interval(months => i.certificationMonths)) as overrideDate
        from done d join items i on i.id = d.item_id join users u on u.id = d.user_id join user_items ui on ui.user_id = d.user_id and ui.item_id = d.item_id and ui.module_id = d.module_id
        where i.certificationType = @p1", mandatorId, (int)CertificationType.Periodic);
    }

    public static DataTable GetUsersItemsForReCertification(Guid? mandatorId, DateTime? runTime)
    {
      return Sql.Table(@"select * from (select i.mandator_id, i.id as item_id, ui.user_id, i.itemType_id, u.language_id, u.firstname, u.lastname, i.titleForLearners, ui.expirationDate,
          ui.excludeFromAlert, ui.overrideAlertSentDate, ui.overrideFinalAlertSentDate,
          (case when ui.expirationDate <= @p1 then 4 else 0 end) | (case when ui.expirationDate - make_interval(days => i.finalAlertDays) <= @p1 then 2 else 0 end)
            | (case when ui.expirationDate - make_interval(days => i.firstAlertDays) <= @p1 then 1 else 0 end) as expirationStatus
        from user_items ui join items i on i.id = ui.item_id join users u on u.id = ui.user_id
        where i.certificationType = @p2 and ui.status = @p3 and ui.expirationDate is not null and (@p0::uuid is null or i.mandator_id = @p0)) r where expirationStatus > 0",
        mandatorId, runTime ?? Database.GetDatabaseTime(), (int)CertificationType.Periodic, (int)ProgressState.passed);
    }

    public static DataTable GetUsersItemsForReQualification(Guid? mandatorId, DateTime? runTime)
    {
      return Sql.Table(@"select *, requalificationdate <= @p1 as activateReadyForNewScore from (select ui.user_id, coalesce(uq.educationTime, 0) as educationtime, i.id as item_id, i.mandator_id,
          u.language_id, u.firstname, u.lastname, i.titleForLearners, q.name as qualificationName, ui.lastScoreDate, ui.excludeFromAlert,
          ui.lastScoreDate + make_interval(months => i.requalificationMonths) as requalificationdate
        from user_items ui join items i on i.id = ui.item_id join users u on u.id = ui.user_id left join qualifications q on q.id = i.qualification_id
          left join user_qualifications uq on uq.user_id = ui.user_id and uq.qualification_id = i.qualification_id
        where i.requalificationMonths is not null and ui.lastScoreDate is not null and not ui.readyForNewScore and (@p0::uuid is null or i.mandator_id = @p0)) r",
        mandatorId, runTime ?? Database.GetDatabaseTime());
    }

    public static void ExpireModuleItem(int userId, Guid itemId, ExpirationAction action, bool manual, int executingUserId, StatusChangeReasons reason, DateTime? date = null)
    {
      Sql.Run(@"update user_items set overrideAlertSentDate = case when @p2 then @p5 else overrideAlertSentDate end,
          overrideFinalAlertSentDate = case when @p3 then @p5 else overrideFinalAlertSentDate end,
          status = case when @p4 then @p8 else status end, overrideDate = case when @p4 then @p5 else overrideDate end,
          statusChangeReason = case when @p4 then @p6 else statusChangeReason end, statusChangedBy = case when @p4 then @p7 else statusChangedBy end
        where user_id = @p0 and item_id = @p1", userId, itemId,
        (action & (ExpirationAction.OverrideAlert | ExpirationAction.CalendarYearlyFirstReminder)) != 0,
        (action & (ExpirationAction.FinalAlert | ExpirationAction.CalendarYearlySecondReminder)) != 0,
        (action & (ExpirationAction.MarkExpired | ExpirationAction.ResetItemStatusAndRemoveItemDocuments | ExpirationAction.CalendarYearlyEnded)) != 0,
        date ?? Database.GetDatabaseTime(), (int)reason, executingUserId, (int)ProgressState.notStarted);
    }

    public static List<CertificationType> GetAllowedCertificationTypesForMandator(Guid mandatorId)
    {
      var settings = BOMandator.GetMandator(mandatorId).VeldabexSettings;
      var types = new List<CertificationType>();
      if (settings.Features.Recertification.Enabled())
      {
        types.Add(CertificationType.Periodic);
      }
      if (settings.AdminTool.DefaultValues.CalendarYearlyRecertificationActive)
      {
        types.Add(CertificationType.CalendarYearly);
      }
      return types;
    }
  }

  public static class BOItems
  {
    public static class Columns
    {
      public const string ExpirationReminderVariantTemplateId = "expirationReminderVariantTemplate_id";
      public const string SecondReminderVariantTemplateId = "secondReminderVariantTemplate_id";
      public const string FirstReminderVariantTemplateId = "firstReminderVariantTemplate_id";
    }

    public static DataRow GetItemData(Guid itemId)
    {
      return Sql.Row("select * from items where id = @p0", itemId);
    }
  }
}

namespace Veldabex.BizObjects.YearStatusReset
{
  public static class YearStatusReset
  {
    public static DataTable GetUsersItemsForStatusReset(Guid mandatorId, int firstAlertWeeks, int secondAlertWeeks, DateTimeOffset? runTime)
    {
      var now = runTime.HasValue ? runTime.Value.DateTime : Database.GetDatabaseTime();
      var end = new DateTime(now.Year, 12, 31);
      var type = now >= end ? UserNotificationType.YearStatusResetResetAlert : now >= end.AddDays(-7 * secondAlertWeeks) ? UserNotificationType.YearStatusResetSecondAlert
        : now >= end.AddDays(-7 * firstAlertWeeks) ? UserNotificationType.YearStatusResetFirstAlert : (UserNotificationType?)null;
      return Sql.Table(@"select ui.user_id, u.language_id, coalesce(uq.educationTime, 0) as educationTime, @p1::int as notificationType, i.itemType_id, i.id as item_id, i.titleForLearners,
          (select t.id from test_sessions t where t.user_id = ui.user_id and t.item_id = ui.item_id and t.state = 0 limit 1) as openTestSession_id
        from user_items ui join items i on i.id = ui.item_id join users u on u.id = ui.user_id
          join module_items mi on mi.module_id = ui.module_id and mi.item_id = ui.item_id and not mi.isOptional
          left join user_qualifications uq on uq.user_id = ui.user_id and uq.qualification_id = i.qualification_id
        where i.mandator_id = @p0 and ui.status = @p3 and not exists (select 1 from user_notifications n
          where n.user_id = ui.user_id and n.object_id = ui.item_id and n.notificationType = @p1 and extract(year from n.handled) = @p2)",
        mandatorId, (int?)type, now.Year, (int)ProgressState.notPassed);
    }
  }
}

namespace Veldabex.BizObjects.CalendarYearlyCertification
{
  public class CalendarYearlyCertification
  {
    public Result<List<CalendarYearlyCertificationExpiry>> GetExpiringCalendarYearlyCertifications(Guid mandatorId, DateTime executionDate)
    {
      return Result<List<CalendarYearlyCertificationExpiry>>.Ok(Rows(mandatorId, executionDate)
        .Where(t => (int)t.Item1["status"] == (int)ProgressState.passed && Before(t.Item1["certifiedDate"], t.Item2) && Before(t.Item1["expiredHandled"], t.Item2))
        .Select(t => new CalendarYearlyCertificationExpiry
        {
          User = User(t.Item1, "user_id"), ItemId = (Guid)t.Item1["item_id"], ItemTitle = t.Item1["titleForLearners"].ToString(), ItemType = (ItemType)t.Item1["itemType_id"],
          CertificationType = CertificationType.CalendarYearly, CertYearlyStartYear = (short)t.Item1["certYearlyStartYear"], CertYearlyInterval = (byte)(short)t.Item1["certYearlyInterval"],
          ExpiryVariantTemplateCodekey = t.Item1["expiryKey"] as string
        }).ToList());
    }

    public Result<List<CalendarYearlyCertificationBegin>> GetBeginningCalendarYearlyCertifications(Guid mandatorId, DateTime executionDate)
    {
      return Result<List<CalendarYearlyCertificationBegin>>.Ok(Rows(mandatorId, executionDate)
        .Where(t => Before(t.Item1["beganHandled"], t.Item2))
        .Select(t => new CalendarYearlyCertificationBegin
        {
          User = User(t.Item1, "user_id"), ItemId = (Guid)t.Item1["item_id"], CertificationType = CertificationType.CalendarYearly,
          CertYearlyStartYear = (short)t.Item1["certYearlyStartYear"], CertYearlyInterval = (byte)(short)t.Item1["certYearlyInterval"],
          LastOpenStatusDate = t.Item1["lastOpenStatusDate"] as DateTime?
        }).ToList());
    }

    public Result<List<CalendarYearlyCertificationNotification>> GetCalendarYearlyCertificationNotifications(Guid mandatorId, DateTime executionDate)
    {
      var notifications = new List<CalendarYearlyCertificationNotification>();
      foreach (var t in Rows(mandatorId, executionDate).Where(t => Before(t.Item1["certifiedDate"], t.Item2)))
      {
        var r = t.Item1;
        var second = Due(r["finalAlertDays"], t.Item3, executionDate) && Before(r["overrideFinalAlertSentDate"], t.Item2);
        var first = Due(r["firstAlertDays"], t.Item3, executionDate) && Before(r["overrideAlertSentDate"], t.Item2) && Before(r["overrideFinalAlertSentDate"], t.Item2);
        if (first || second)
        {
          var managers = (ManagerReCertNotificationRecipient?)(r["managerReminderRecipients"] as int?);
          notifications.Add(new CalendarYearlyCertificationNotification
          {
            User = User(r, "user_id"), ItemId = (Guid)r["item_id"], ItemTitle = r["titleForLearners"].ToString(), ItemType = (ItemType)r["itemType_id"],
            CertificationType = CertificationType.CalendarYearly, CertYearlyStartYear = (short)r["certYearlyStartYear"], CertYearlyInterval = (byte)(short)r["certYearlyInterval"],
            ExpirationActions = (first ? (int)BOExpiredItems.ExpirationAction.CalendarYearlyFirstReminder : 0) | (second ? (int)BOExpiredItems.ExpirationAction.CalendarYearlySecondReminder : 0),
            FirstReminderVariantTemplateCodekey = r["firstKey"] as string, SecondReminderVariantTemplateCodekey = r["secondKey"] as string,
            ManagerFirstReminderNotificationRecipients = managers, ManagerSecondReminderNotificationRecipients = managers
          });
        }
      }
      return Result<List<CalendarYearlyCertificationNotification>>.Ok(notifications);
    }

    public Tuple<DateTime, DateTime> GetStartAndEndOfCertification(CertificationType certificationType, short startYear, byte interval, DateTime? date = null)
    {
      var year = (date ?? Database.GetDatabaseTime()).Year;
      var start = startYear + (int)Math.Floor((year - startYear) / (double)interval) * interval;
      return Tuple.Create(new DateTime(start, 1, 1), new DateTime(start + interval - 1, 12, 31, 23, 59, 59));
    }

    public Result<Dictionary<UserBasicDetails, List<int>>> GetManagerUsers(List<int> userIds, ManagerReCertNotificationRecipient recipients)
    {
      var managers = Sql.Table(@"select m.id as manager_id, m.language_id, m.firstname, m.lastname, m.business_email, m.logon, u.id as user_id
        from users u join users d on d.id = u.manager_id join users m on (m.id = d.id and @p1 & 1 > 0) or (m.id = d.manager_id and @p1 & 2 > 0)
        where u.id = any(@p0) order by m.id, u.id", userIds.ToArray(), (int)recipients).AsEnumerable().GroupBy(r => (int)r["manager_id"]);
      return Result<Dictionary<UserBasicDetails, List<int>>>.Ok(managers.ToDictionary(g => User(g.First(), "manager_id"), g => g.Select(r => (int)r["user_id"]).ToList()));
    }

    private List<Tuple<DataRow, DateTime, DateTime>> Rows(Guid mandatorId, DateTime date)
    {
      return Sql.Table(@"select ui.*, u.language_id, u.firstname, u.lastname, u.business_email, u.logon, i.titleForLearners, i.itemType_id, i.certYearlyStartYear, i.certYearlyInterval,
          i.firstAlertDays, i.finalAlertDays, i.managerReminderRecipients, greatest(ui.certifiedDate, ui.overrideDate) as lastOpenStatusDate,
          (select codekey from mail_templates where id = i.firstReminderVariantTemplate_id) as firstKey,
          (select codekey from mail_templates where id = i.secondReminderVariantTemplate_id) as secondKey,
          (select codekey from mail_templates where id = i.expirationReminderVariantTemplate_id) as expiryKey,
          (select max(handled) from user_notifications n where n.user_id = ui.user_id and n.object_id = ui.item_id and n.notificationType = @p1) as expiredHandled,
          (select max(handled) from user_notifications n where n.user_id = ui.user_id and n.object_id = ui.item_id and n.notificationType = @p2) as beganHandled
        from user_items ui join items i on i.id = ui.item_id join users u on u.id = ui.user_id where i.mandator_id = @p0 and i.certificationType = @p3 order by ui.user_id",
        mandatorId, (int)UserNotificationType.YearlyRecertificationItemExpired, (int)UserNotificationType.YearlyRecertificationItemBegan, (int)CertificationType.CalendarYearly)
        .AsEnumerable().Select(r =>
        {
          var period = GetStartAndEndOfCertification(CertificationType.CalendarYearly, (short)r["certYearlyStartYear"], (byte)(short)r["certYearlyInterval"], date);
          return Tuple.Create(r, period.Item1, period.Item2);
        }).ToList();
    }

    private static bool Before(object date, DateTime start)
    {
      return date == DBNull.Value || (DateTime)date < start;
    }

    private static bool Due(object daysBeforeEnd, DateTime end, DateTime date)
    {
      return daysBeforeEnd != DBNull.Value && date >= end.AddDays(-(int)daysBeforeEnd);
    }

    private static UserBasicDetails User(DataRow row, string idColumn)
    {
      return new UserBasicDetails
      {
        UserId = (int)row[idColumn], LanguageId = (int)row["language_id"], FirstName = row["firstname"] as string, LastName = row["lastname"] as string,
        BusinessEmail = row["business_email"] as string, Logon = row["logon"] as string
      };
    }
  }

  public class CalendarYearlyCertificationExpiry
  {
    public UserBasicDetails User { get; set; }
    public Guid ItemId { get; set; }
    public string ItemTitle { get; set; }
    public ItemType ItemType { get; set; }
    public CertificationType CertificationType { get; set; }
    public short? CertYearlyStartYear { get; set; }
    public byte? CertYearlyInterval { get; set; }
    public string ExpiryVariantTemplateCodekey { get; set; }
  }

  public class CalendarYearlyCertificationBegin
  {
    public UserBasicDetails User { get; set; }
    public Guid ItemId { get; set; }
    public CertificationType CertificationType { get; set; }
    public short? CertYearlyStartYear { get; set; }
    public byte? CertYearlyInterval { get; set; }
    public DateTime? LastOpenStatusDate { get; set; }
    public string BeginVariantTemplateCodekey { get; set; }
  }

  public class CalendarYearlyCertificationNotification
  {
    public UserBasicDetails User { get; set; }
    public Guid ItemId { get; set; }
    public string ItemTitle { get; set; }
    public ItemType ItemType { get; set; }
    public CertificationType CertificationType { get; set; }
    public int ExpirationActions { get; set; }
    public short? CertYearlyStartYear { get; set; }
    public byte? CertYearlyInterval { get; set; }
    public string FirstReminderVariantTemplateCodekey { get; set; }
    public string SecondReminderVariantTemplateCodekey { get; set; }
    public ManagerReCertNotificationRecipient? ManagerFirstReminderNotificationRecipients { get; set; }
    public ManagerReCertNotificationRecipient? ManagerSecondReminderNotificationRecipients { get; set; }
    public string ManagerFirstReminderVariantTemplateCodekey { get; set; }
    public string ManagerSecondReminderVariantTemplateCodekey { get; set; }
  }
}

namespace Veldabex.BizObjects.Comparers
{
  public class CalendarYearlyNotificationComparer : IEqualityComparer<CalendarYearlyCertificationNotification>
  {
    public static IEqualityComparer<CalendarYearlyCertificationNotification> ManagerNotificationComparer { get; } = new CalendarYearlyNotificationComparer();

    public bool Equals(CalendarYearlyCertificationNotification x, CalendarYearlyCertificationNotification y)
    {
      return x.ItemId == y.ItemId;
    }

    public int GetHashCode(CalendarYearlyCertificationNotification notification)
    {
      return notification.ItemId.GetHashCode();
    }
  }
}

namespace Veldabex.BizObjects.Caching
{
  public class RecertificationOverviewAdminCacheManager
  {
    public Result TruncateCache()
    {
      Sql.Run("delete from recertification_overview_cache");
      return Result.Ok();
    }

    public Result PopulateCache(Guid mandatorId, List<CertificationType> certificationTypes)
    {
      Sql.Run(@"delete from recertification_overview_cache where mandator_id = @p0;
        insert into recertification_overview_cache (mandator_id, user_id, item_id, certificationType, status, certifiedDate, expirationDate)
        select i.mandator_id, ui.user_id, ui.item_id, i.certificationType, ui.status, ui.certifiedDate, ui.expirationDate from user_items ui join items i on i.id = ui.item_id
        where i.mandator_id = @p0 and i.certificationType = any(@p1)", mandatorId, certificationTypes.Select(t => (int)t).ToArray());
      return Result.Ok();
    }
  }
}

namespace Veldabex.BizObjects.Tas.DataLayers
{
  public class DataLayer
  {
    public static DateTime DatabaseTime
    {
      get { return Database.GetDatabaseTime(); }
    }
  }

  public partial class DataLayerDb
  {
    public void CloseOpenTestSession(Guid testSessionId)
    {
      Sql.Run("update test_sessions set state = 2 where id = @p0", testSessionId);
    }
  }
}

namespace Veldabex.BizObjects.Tas.Export
{
  public class ManagerUsersExcelListParameters
  {
    public Guid itemId { get; set; }
    public Mandator mandator { get; set; }
    public List<CalendarYearlyCertificationNotification> notifications { get; set; }
    public List<int> userIds { get; set; }
    public Dictionary<List<int>, Guid> fileIds { get; set; }
  }

  public class ManagerUsersRecertificationNotificationGenerator
  {
    private readonly ManagerUsersExcelListParameters _parameters;

    public ManagerUsersRecertificationNotificationGenerator(ManagerUsersExcelListParameters parameters)
    {
      _parameters = parameters;
    }

    public Guid GetFileID()
    {
      var p = _parameters;
      Guid id;
      if (!p.fileIds.TryGetValue(p.userIds, out id))
      {
        var notifications = p.notifications.Where(n => n.ItemId == p.itemId && p.userIds.Contains(n.User.UserId.Value)).ToList();
        var lines = new[] { "Lastname;Firstname;Email;Reminder" }.Concat(notifications.Select(n => string.Join(";", n.User.LastName, n.User.FirstName, n.User.BusinessEmail,
          (n.ExpirationActions & (int)BOExpiredItems.ExpirationAction.CalendarYearlySecondReminder) != 0 ? "Second" : "First")));
        id = BOFiles.Store(p.mandator.Id, notifications[0].ItemTitle + ".csv", string.Join("\r\n", lines));
        p.fileIds[p.userIds] = id;
      }
      return id;
    }
  }
}

namespace Veldabex.BizObjects.Mail.AttachmentGenerators
{
  public class ManagerUsersNotificationAttachmentGenerator : IMailAttachmentGenerator
  {
    private readonly ManagerUsersRecertificationNotificationGenerator _generator;

    public ManagerUsersNotificationAttachmentGenerator(ManagerUsersRecertificationNotificationGenerator generator)
    {
      _generator = generator;
    }

    public List<Guid> GenerateAttachments()
    {
      return new List<Guid> { _generator.GetFileID() };
    }
  }
}
