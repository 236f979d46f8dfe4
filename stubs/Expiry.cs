// Stand-in for the product's item expiry, year status reset, calendar yearly certification and recertification cache.
using System;
using System.Collections.Generic;
using System.Data;
using Veldabex.BizObjects.CalendarYearlyCertification;
using Veldabex.BizObjects.Tas.Export;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;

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
      throw new NotImplementedException();
    }

    public static void JobUnassignUserItemAssignment(Guid? mandatorId)
    {
      throw new NotImplementedException();
    }

    public static void JobRemoveDuplicatesUserItemAssignment(Guid? mandatorId)
    {
      throw new NotImplementedException();
    }

    public static void JobUpdateUserItemCertificationPeriod(Guid? mandatorId)
    {
      throw new NotImplementedException();
    }

    public static void JobUpdateUserItemCertificationHistory(Guid? mandatorId)
    {
      throw new NotImplementedException();
    }

    public static void JobProcessUserItemAssignment()
    {
      throw new NotImplementedException();
    }

    public static void UpdateQuotaCalculation()
    {
      throw new NotImplementedException();
    }

    public static void ActivateReadyForNewScore(int userId, Guid itemId)
    {
      throw new NotImplementedException();
    }

    public static DataTable GetUsersItemsForRecertificationNotification(Guid? mandatorId)
    {
      throw new NotImplementedException();
    }

    public static DataTable GetUsersItemsForReCertification(Guid? mandatorId, DateTime? runTime)
    {
      throw new NotImplementedException();
    }

    public static DataTable GetUsersItemsForReQualification(Guid? mandatorId, DateTime? runTime)
    {
      throw new NotImplementedException();
    }

    public static void ExpireModuleItem(int userId, Guid itemId, ExpirationAction action, bool manual, int executingUserId, StatusChangeReasons reason, DateTime? date = null)
    {
      throw new NotImplementedException();
    }

    public static List<CertificationType> GetAllowedCertificationTypesForMandator(Guid mandatorId)
    {
      throw new NotImplementedException();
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
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.YearStatusReset
{
  public static class YearStatusReset
  {
    public static DataTable GetUsersItemsForStatusReset(Guid mandatorId, int firstAlertWeeks, int secondAlertWeeks, DateTimeOffset? runTime)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.CalendarYearlyCertification
{
  public class CalendarYearlyCertification
  {
    public Result<List<CalendarYearlyCertificationExpiry>> GetExpiringCalendarYearlyCertifications(Guid mandatorId, DateTime executionDate)
    {
      throw new NotImplementedException();
    }

    public Result<List<CalendarYearlyCertificationBegin>> GetBeginningCalendarYearlyCertifications(Guid mandatorId, DateTime executionDate)
    {
      throw new NotImplementedException();
    }

    public Result<List<CalendarYearlyCertificationNotification>> GetCalendarYearlyCertificationNotifications(Guid mandatorId, DateTime executionDate)
    {
      throw new NotImplementedException();
    }

    public Tuple<DateTime, DateTime> GetStartAndEndOfCertification(CertificationType certificationType, short startYear, byte interval, DateTime? date = null)
    {
      throw new NotImplementedException();
    }

    public Result<Dictionary<UserBasicDetails, List<int>>> GetManagerUsers(List<int> userIds, ManagerReCertNotificationRecipient recipients)
    {
      throw new NotImplementedException();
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
  public static class CalendarYearlyNotificationComparer
  {
    public static IEqualityComparer<CalendarYearlyCertificationNotification> ManagerNotificationComparer
    {
      get { throw new NotImplementedException(); }
    }
  }
}

namespace Veldabex.BizObjects.Caching
{
  public class RecertificationOverviewAdminCacheManager
  {
    public Result TruncateCache()
    {
      throw new NotImplementedException();
    }

    public Result PopulateCache(Guid mandatorId, List<CertificationType> certificationTypes)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.Tas.DataLayers
{
  public class DataLayer
  {
    public static DateTime DatabaseTime
    {
      get { throw new NotImplementedException(); }
    }
  }

  public partial class DataLayerDb
  {
    public void CloseOpenTestSession(Guid testSessionId)
    {
      throw new NotImplementedException();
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
    public ManagerUsersRecertificationNotificationGenerator(ManagerUsersExcelListParameters parameters)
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
  public class ManagerUsersNotificationAttachmentGenerator : IMailAttachmentGenerator
  {
    public ManagerUsersNotificationAttachmentGenerator(ManagerUsersRecertificationNotificationGenerator generator)
    {
      throw new NotImplementedException();
    }

    public List<Guid> GenerateAttachments()
    {
      throw new NotImplementedException();
    }
  }
}
