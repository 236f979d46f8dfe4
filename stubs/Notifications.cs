// Stand-in for the platform's notification data: modules, qualifications, data exchange, appointments, ratings, users, links, mail templates.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.Mail;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
  public class BOModules
  {
    private const string ModuleUsers = @"select distinct m.id as module_id, m.title as moduleTitle, u.lastname, u.firstname, u.id as user_id, u.language_id as ""Language_ID"", m.availableFrom, m.availableTo
      from modules m join user_items ui on ui.module_id = m.id join users u on u.id = ui.user_id
      where m.mandator_id = @p0 and not u.is_locked and {0}
        and not exists (select 1 from user_notifications n where n.user_id = u.id and n.object_id = m.id and n.notificationType = @p1)";

    public static BOModules Instance { get; } = new BOModules();

    /// <summary>The module's items with the user's status.</summary>
    public DataTable GetModuleItems(Guid mandatorId, bool trainingsMultiMandator, string filter, bool combineModules, Guid moduleId, int userId)
    {
      return Sql.Table(@"select coalesce(ui.status, 0) as status, i.itemType_id as itemType, i.titleForLearners, mi.isOptional, (to_jsonb(ui) ->> 'overridedate')::timestamp as overrideDate,
          null::timestamp as voluntaryOverrideDate, null::text as trainingStatus
        from module_items mi join items i on i.id = mi.item_id left join user_items ui on ui.item_id = i.id and ui.user_id = @p1 and ui.module_id = mi.module_id
        where mi.module_id = @p0 order by i.titleForLearners", moduleId, userId);
    }

    public static void UserNotificationHandled(int userId, Guid itemId, UserNotificationType notificationType, DateTime? handledDate = null)
    {
      Sql.Run("insert into user_notifications (user_id, object_id, notificationType, handled) values (@p0, @p1, @p2, coalesce(@p3::timestamp, localtimestamp))", userId, itemId, (int)notificationType, handledDate);
    }

    public static DataTable GetModuleStatusNotificationsData(Guid mandatorId)
    {
      return Sql.Table(string.Format(ModuleUsers, "m.statusNotificationDate <= localtimestamp"), mandatorId, (int)UserNotificationType.Status);
    }

    public static DataTable GetModuleAvailabilityNotificationsData(Guid mandatorId)
    {
      return Sql.Table(string.Format(ModuleUsers, "m.availableFrom is not null"), mandatorId, (int)UserNotificationType.Availability);
    }
  }

  public static partial class BOQualifications
  {
    /// <summary>The users below the target of the notification's qualification and not yet notified; the manager (and the next one up) in copy.</summary>
    public static DataTable GetQualificationNotificationUsersToNotify(Guid mandatorId, Guid notificationId, bool notifyManagersOfHigherOu, IEnumerable<int> userStatuses, bool excludeLocked)
    {
      return Sql.Table(@"select u.id as ""UserId"", n.mailTemplateCodekey as ""MailTemplateCodekey"", u.internalId as ""InternalId"", q.name as ""QualificationName"", q.id as ""QualificationId"",
          u.language_id as ""LanguageId"", uq.educationTime as ""CurrentYearlyEducationTime"", q.currentMinTime as ""QualificationCurrentMinTime"", q.targetTime as ""TargetYearlyEducationTime"",
          q.targetTime - uq.educationTime as ""DeltaYearlyEducationTime"", extract(year from localtimestamp)::int as ""CurrentYear"", extract(year from localtimestamp)::int + 1 as ""FollowingYear"",
          (select string_agg(m.email, ';') from users m where m.id = u.manager_id or (@p2 and m.id = (select manager_id from users where id = u.manager_id))) as managers
        from qualification_notifications n join qualifications q on q.id = n.qualification_id join user_qualifications uq on uq.qualification_id = q.id join users u on u.id = uq.user_id
        where n.id = @p1 and q.mandator_id = @p0 and uq.educationTime < q.targetTime and (cardinality(@p3::int[]) = 0 or u.status = any(@p3)) and not (@p4 and u.is_locked)
          and not exists (select 1 from user_notifications h where h.user_id = u.id and h.object_id = n.id)", mandatorId, notificationId, notifyManagersOfHigherOu, userStatuses.ToArray(), excludeLocked);
    }

    public static void UserQualificationNotificationHandled(int userId, Guid notificationId)
    {
      Sql.Run("insert into user_notifications (user_id, object_id) values (@p0, @p1)", userId, notificationId);
    }

    public static IEnumerable<Guid> GetQualificationNotificationsForMailing(Guid mandatorId, DateTime date)
    {
      return Sql.Table("select n.id from qualification_notifications n join qualifications q on q.id = n.qualification_id where q.mandator_id = @p0 and n.sendDate <= @p1", mandatorId, date)
        .AsEnumerable().Select(r => (Guid)r["id"]);
    }
  }

  public static class BODataExchangeAreas
  {
    public static DataSet GetDataExchangeDailySubscribers()
    {
      var set = new DataSet();
      set.Tables.Add(Sql.Table(@"select distinct user_id as ""intUserCn"" from data_exchange_subscribers"));
      return set;
    }

    /// <summary>The files of the user's areas created or changed since the date.</summary>
    public static DataSet GetDataExchangeDailyNotificationEntryBulk(int userId, Guid mandatorId, DateTime since)
    {
      var set = new DataSet();
      set.Tables.Add(Sql.Table(@"select f.id as ""fileId"", f.area_id, a.mandator_id, f.name, a.name as area, f.created, f.modified,
          case when f.created >= @p2 then 'created' else 'modified' end as reason,
          concat_ws(' ', c.firstname, c.lastname) as ""createdBy"", concat_ws(' ', m.firstname, m.lastname) as ""modifiedBy""
        from data_exchange_subscribers s join data_exchange_areas a on a.id = s.area_id join data_exchange_files f on f.area_id = a.id
          left join users c on c.id = f.createdBy left join users m on m.id = f.modifiedBy
        where s.user_id = @p0 and a.mandator_id = @p1 and (f.created >= @p2 or f.modified >= @p2) order by f.created", userId, mandatorId, since));
      return set;
    }

    public static string BuildEntryLink(Guid fileId, Guid areaId, Guid mandatorId, string baseUrl, string name)
    {
      return string.Format("<a href=\"{0}/Desktop.aspx?room=DataExchange&area_id={1}&file_id={2}&mandator_id={3}\">{4}</a>", (baseUrl ?? "").TrimEnd('/'), areaId, fileId, mandatorId, name);
    }

    public static string BuildEntryLinkExternal(Guid fileId, Guid areaId, Guid mandatorId, string baseUrl, string name)
    {
      return BuildEntryLink(fileId, areaId, mandatorId, baseUrl, name);
    }

    public static string BuildAreaLink(Guid areaId, Guid mandatorId, string baseUrl, string area)
    {
      return string.Format("<a href=\"{0}/Desktop.aspx?room=DataExchange&area_id={1}&mandator_id={2}\">{3}</a>", (baseUrl ?? "").TrimEnd('/'), areaId, mandatorId, area);
    }
  }

  public class BOAppointments
  {
    public static BOAppointments Instance { get; } = new BOAppointments();

    public static void UpdateUsersMailDate(int userId)
    {
      Sql.Run("update users set appointmentMailDate = localtimestamp where id = @p0", userId);
    }

    /// <summary>The appointments due for a reminder that the user has not had a mail of since they became due.</summary>
    public DataSet GetAppointmentsMailMessages()
    {
      var set = new DataSet();
      set.Tables.Add(Sql.Table(@"select u.id as ""UserId"", u.mandator_id as ""MandatorId"", u.language_id as ""LanguageId"", u.email as ""RecipientMail"", u.lastname as ""UserLastName"",
          u.firstname as ""UserFirstName"", a.type as ""AppointmentType"", a.id as ""AppointmentGuid"", a.title as ""AppointmentTitle"", a.description as ""AppointmentDescription"",
          a.location as ""AppointmentLocation"", a.startDate as ""AppointmentStartDate"", a.endDate as ""AppointmentEndDate"", a.url as ""AppointmentUrl""
        from appointments a join appointment_users au on au.appointment_id = a.id join users u on u.id = au.user_id
        where u.email is not null and not u.is_locked and a.startDate >= localtimestamp and a.startDate - a.reminderDays * interval '1 day' <= localtimestamp
          and (u.appointmentMailDate is null or u.appointmentMailDate < a.startDate - a.reminderDays * interval '1 day') order by u.id, a.startDate"));
      return set;
    }
  }

  public static class BORating
  {
    /// <summary>Passed items open for rating and not rated: the first mail, else a reminder once the last mail is older than the mandator's reminder days.</summary>
    public static DataTable GetUsersItemsReadyForRating(string initialKey, string reminderKey)
    {
      return Sql.Table(@"select i.mandator_id, i.id as item_id, u.id as user_id, u.gender, i.titleForLearners as ""itemTitle"", u.logon as login, u.lastname, u.firstname, u.email,
          last.created is null as ""isInitialNotification""
        from user_items ui join items i on i.id = ui.item_id join users u on u.id = ui.user_id
          left join lateral (select max(created) as created from mails m where m.user_id = u.id and m.source_id = i.id and m.codekey in (@p0, @p1)) last on true
        where ui.status = 2 and i.ratingEnabled and not u.is_locked and not exists (select 1 from item_ratings r where r.user_id = u.id and r.item_id = i.id)
          and (last.created is null or last.created < localtimestamp - interval '1 day' * coalesce((select value::int from mandator_settings s
            where s.key = 'Jobs.RatingNotifications.ReminderDays' and (s.mandator_id = i.mandator_id or s.mandator_id is null) order by s.mandator_id nulls last limit 1), 7))", initialKey, reminderKey);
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
      return Sql.Row(@"select id as ""intUserCn"", mandator_id, email, language_id as ""Language_ID"", lastname as ""Nachname"", firstname as ""Vorname"", logon as ""descUserCn"" from users where id = @p0", userId);
    }
  }

  public static class BOLinks
  {
    public static string GetLinkBaseUrl(Mandator mandator)
    {
      return mandator.BaseVeldabexUrl;
    }

    public static string GetLinkBaseUrl(string host, string protocolAfterLogin, string baseUrl, string instanceLink, string path, bool ignoreLinkHost)
    {
      var root = ignoreLinkHost || string.IsNullOrEmpty(host) ? baseUrl : (protocolAfterLogin ?? "https") + "://" + host;
      return string.Join("/", new[] { root, instanceLink, path }.Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim('/')));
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
      return Sql.Row("select * from mail_templates where id = @p0", templateId);
    }

    /// <summary>The variant of the base template that the user's mandator has, else the base template.</summary>
    public static MailTemplate GetMailTemplateOUVariantForUser(int userId, string baseKey)
    {
      return new MailTemplate
      {
        CodeKey = (string)Sql.Scalar("select coalesce((select t.codekey from mail_templates t join users u on u.mandator_id = t.mandator_id where u.id = @p0 and t.base_codekey = @p1 limit 1), @p1)", userId, baseKey)
      };
    }

    public static bool DoesBaseTemplateOrOUVariantsContainsPlaceholder(Mandator mandator, string codeKey, string placeholder, Guid? organisationUnitId)
    {
      return Sql.Scalar(@"select 1 from mail_templates where (codekey = @p1 or base_codekey = @p1) and (mandator_id = @p0 or mandator_id is null)
        and strpos(subject || body, '{' || @p2 || '}') > 0 limit 1", mandator.Id, codeKey, placeholder) != null;
    }
  }
}
