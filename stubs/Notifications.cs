// Stand-in for the platform's notification data: modules, qualifications, data exchange, appointments, ratings, users, links, mail templates.
using System;
using System.Collections.Generic;
using System.Data;
using Veldabex.BizObjects.Mail;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects
{
  public class BOModules
  {
    public static BOModules Instance { get; } = new BOModules();

    public DataTable GetModuleItems(Guid mandatorId, bool trainingsMultiMandator, string filter, bool combineModules, Guid moduleId, int userId)
    {
      throw new NotImplementedException();
    }

    public static void UserNotificationHandled(int userId, Guid itemId, UserNotificationType notificationType, DateTime? handledDate = null)
    {
      throw new NotImplementedException();
    }

    public static DataTable GetModuleStatusNotificationsData(Guid mandatorId)
    {
      throw new NotImplementedException();
    }

    public static DataTable GetModuleAvailabilityNotificationsData(Guid mandatorId)
    {
      throw new NotImplementedException();
    }
  }

  public static partial class BOQualifications
  {
    public static DataTable GetQualificationNotificationUsersToNotify(Guid mandatorId, Guid notificationId, bool notifyManagersOfHigherOu, IEnumerable<int> userStatuses, bool excludeLocked)
    {
      throw new NotImplementedException();
    }

    public static void UserQualificationNotificationHandled(int userId, Guid notificationId)
    {
      throw new NotImplementedException();
    }

    public static IEnumerable<Guid> GetQualificationNotificationsForMailing(Guid mandatorId, DateTime date)
    {
      throw new NotImplementedException();
    }
  }

  public static class BODataExchangeAreas
  {
    public static DataSet GetDataExchangeDailySubscribers()
    {
      throw new NotImplementedException();
    }

    public static DataSet GetDataExchangeDailyNotificationEntryBulk(int userId, Guid mandatorId, DateTime since)
    {
      throw new NotImplementedException();
    }

    public static string BuildEntryLink(Guid fileId, Guid areaId, Guid mandatorId, string baseUrl, string name)
    {
      throw new NotImplementedException();
    }

    public static string BuildEntryLinkExternal(Guid fileId, Guid areaId, Guid mandatorId, string baseUrl, string name)
    {
      throw new NotImplementedException();
    }

    public static string BuildAreaLink(Guid areaId, Guid mandatorId, string baseUrl, string area)
    {
      throw new NotImplementedException();
    }
  }

  public class BOAppointments
  {
    public static BOAppointments Instance { get; } = new BOAppointments();

    public static void UpdateUsersMailDate(int userId)
    {
      throw new NotImplementedException();
    }

    public DataSet GetAppointmentsMailMessages()
    {
      throw new NotImplementedException();
    }
  }

  public static class BORating
  {
    public static DataTable GetUsersItemsReadyForRating(string initialKey, string reminderKey)
    {
      throw new NotImplementedException();
    }
  }

  public static class BOUser
  {
    public enum SortSpec
    {
      NameAscending
    }

    public static DataRow Select(int userId)
    {
      throw new NotImplementedException();
    }
  }

  public static class BOLinks
  {
    public static string GetLinkBaseUrl(Mandator mandator)
    {
      throw new NotImplementedException();
    }

    public static string GetLinkBaseUrl(string host, string protocolAfterLogin, string baseUrl, string instanceLink, string path, bool ignoreLinkHost)
    {
      throw new NotImplementedException();
    }
  }

  public static partial class BOMailTemplates
  {
    public static class Columns
    {
      public const string Codekey = "codekey";
    }

    public static DataRow GetTemplate(Guid templateId)
    {
      throw new NotImplementedException();
    }

    public static MailTemplate GetMailTemplateOUVariantForUser(int userId, string baseKey)
    {
      throw new NotImplementedException();
    }

    public static bool DoesBaseTemplateOrOUVariantsContainsPlaceholder(Mandator mandator, string codeKey, string placeholder, Guid? organisationUnitId)
    {
      throw new NotImplementedException();
    }
  }
}
