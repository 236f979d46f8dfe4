// Stand-in for the platform's mandator part of Veldabex.BizObjects (Mandator, BOMandator, BOJobs, the settings)
// and Veldabex.Web.UI's AppUser and Localization, over the stand-in tables of sql/00_base.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.Configuration;
using Veldabex.DataAccess;
using Veldabex.Web.UI;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
  public partial class Mandator
  {
    private readonly DataRow _row;

    internal Mandator(DataRow row)
    {
      _row = row;
    }

    public static void RequiresMandatorConfigurations()
    {
      // the stand-in reads each setting from its table when asked: nothing to load beforehand.
    }

    public Guid Id { get { return (Guid)_row["id"]; } }
    public string Name { get { return _row["name"].ToString(); } }
    public bool IsDeleted { get { return (bool)_row["is_deleted"]; } }
    public Mandator Default { get { return new Mandator(Sql.Row("select null::uuid as id, 'Default' as name, false as is_deleted")); } }
    public ResourceBundle ResourceBundles { get { return new ResourceBundle(_row["id"], DefaultLanguageId); } }
    public VeldabexSettings VeldabexSettings { get { return new VeldabexSettings(GetSetting); } }
    public Veldabex.Web.UI.AppUser SystemUser { get { return new Veldabex.Web.UI.AppUser(this, IntSetting("SystemUserId", 0), DefaultLanguageId); } }
    public Veldabex.Web.UI.AppUser ScriptUser { get { return new Veldabex.Web.UI.AppUser(this, IntSetting("ScriptUserId", 0), DefaultLanguageId); } }

    public int DefaultLanguageId { get { return IntSetting("DefaultLanguageId", 1031); } }
    public int FallbackLanguage { get { return IntSetting("FallbackLanguage", DefaultLanguageId); } }
    public IEnumerable<int> Languages { get { return ListSetting("Languages").Select(int.Parse).DefaultIfEmpty(DefaultLanguageId); } }
    public List<string> DashBoardTiles { get { return ListSetting("DashBoardTiles"); } }
    public string BaseVeldabexUrl { get { return GetSetting("BaseVeldabexUrl"); } }
    public string BaseExternalUrl { get { return GetSetting("BaseExternalUrl"); } }
    public string Host { get { return GetSetting("Host"); } }
    public string ProtocolAfterLogin { get { return GetSetting("ProtocolAfterLogin"); } }
    public bool IgnoreLinkHost { get { return CommonHelper.GetBool(GetSetting("IgnoreLinkHost")); } }
    public bool MailNotificationManagersOfHigherOu { get { return CommonHelper.GetBool(GetSetting("MailNotificationManagersOfHigherOu")); } }
    public bool CombineModules { get { return CommonHelper.GetBool(GetSetting("CombineModules")); } }
    public bool TrainingsMultiMandator { get { return CommonHelper.GetBool(GetSetting("TrainingsMultiMandator")); } }
    public bool TrainingsRequireParticipationForPoll { get { return CommonHelper.GetBool(GetSetting("TrainingsRequireParticipationForPoll")); } }
    public bool TrainingsShowTrainersInOvernightList { get { return CommonHelper.GetBool(GetSetting("TrainingsShowTrainersInOvernightList")); } }
    public string TrainingNotificationsPull { get { return GetSetting("TrainingNotificationsPull") ?? ""; } }
    public string TrainingNotificationsPush { get { return GetSetting("TrainingNotificationsPush") ?? ""; } }
    public int TrainingNotificationsSeatsWeeks { get { return IntSetting("TrainingNotificationsSeatsWeeks", 0); } }
    public int TrainingNotificationsAutoReleaseWarningWeeks { get { return IntSetting("TrainingNotificationsAutoReleaseWarningWeeks", 0); } }
    public int TrainingNotificationsParticipantsListDays { get { return IntSetting("TrainingNotificationsParticipantsListDays", 0); } }
    public int TrainingNotificationsBookedParticipantsWeeks { get { return IntSetting("TrainingNotificationsBookedParticipantsWeeks", 0); } }
    public int TrainingNotificationsTrainerInfoWeeks { get { return IntSetting("TrainingNotificationsTrainerInfoWeeks", 0); } }
    public int TrainingNotificationsFeedbackReminder { get { return IntSetting("TrainingNotificationsFeedbackReminder", 0); } }
    public int TrainingNotificationsPreconditionsNotMetFirstWeeks { get { return IntSetting("TrainingNotificationsPreconditionsNotMetFirstWeeks", 0); } }
    public int TrainingNotificationsPreconditionsNotMetLastWeeks { get { return IntSetting("TrainingNotificationsPreconditionsNotMetLastWeeks", 0); } }

    /// <summary>The mandator's value of a setting, else the default for all mandators, else null.</summary>
    public string GetSetting(string key)
    {
      return (string)Sql.Scalar("select value from mandator_settings where key = @p1 and (mandator_id = @p0 or mandator_id is null) order by mandator_id nulls last limit 1", _row["id"], key);
    }

    private int IntSetting(string key, int defaultValue)
    {
      return CommonHelper.GetInt(GetSetting(key), defaultValue);
    }

    private List<string> ListSetting(string key)
    {
      return (GetSetting(key) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
    }

    /// <summary>The resource string in the language, else in the default language; the mandator's own before the default ones.</summary>
    public string ResourceString(int languageId, string key)
    {
      return (string)Sql.Scalar("select value from resource_strings where key = @p1 and (mandator_id = @p0 or mandator_id is null) and language_id in (@p2, @p3) order by language_id = @p2 desc, mandator_id nulls last limit 1",
        _row["id"], key, languageId, DefaultLanguageId) ?? key;
    }

    public string ResourceString(string key)
    {
      return ResourceString(DefaultLanguageId, key);
    }

    public string ResourceStringFormat(int languageId, string key, params object[] args)
    {
      return string.Format(ResourceString(languageId, key), args);
    }
  }

  public class ResourceBundle
  {
    private readonly object _mandatorId;

    internal ResourceBundle(object mandatorId, int defaultLanguageId)
    {
      _mandatorId = mandatorId;
      DefaultLanguageId = defaultLanguageId;
    }

    public int DefaultLanguageId { get; private set; }

    public bool Contains(int languageId, string key, bool anyLanguage)
    {
      return Sql.Scalar("select 1 from resource_strings where key = @p1 and mandator_id is not distinct from @p0::uuid and (language_id = @p2 or @p3)", _mandatorId, key, languageId, anyLanguage) != null;
    }
  }

  public static partial class BOMandator
  {
    public static class Columns
    {
      public const string Id = "id";
    }

    public enum SortOrder { None, ByNameAscending }

    public static Mandator GetMandator(Guid id)
    {
      var row = Sql.Row("select * from mandators where id = @p0", id);
      return row == null ? null : new Mandator(row);
    }

    /// <summary>The id of the mandator with that name or id, else Guid.Empty.</summary>
    public static Guid MandantId(string nameOrId)
    {
      return (Guid?)Sql.Scalar("select id from mandators where lower(name) = lower(@p0) or id::text = lower(@p0)", nameOrId) ?? Guid.Empty;
    }

    public static DataTable GetActiveMandators()
    {
      return Sql.Table("select id, name from mandators where not is_deleted order by name");
    }

    public static DataTable Select(SortOrder sortOrder, bool includeDeleted, int page, int pageSize, out int total)
    {
      total = Convert.ToInt32(Sql.Scalar("select count(*) from mandators where @p0 or not is_deleted", includeDeleted));
      return Sql.Table("select id, name from mandators where @p0 or not is_deleted order by " + (sortOrder == SortOrder.ByNameAscending ? "name" : "id") + " limit @p1 offset @p2",
        includeDeleted, pageSize, (page - 1) * pageSize);
    }

    public static DataTable Select(SortOrder sortOrder, bool includeDeleted, int page, int pageSize, ref int total, bool extended)
    {
      return Select(sortOrder, includeDeleted, page, pageSize, out total);
    }
  }

  public static class BOJobs
  {
    /// <summary>When the last finished run of the job began; a day ago where it never ran.</summary>
    public static DateTime GetLastJobRun(string typeName)
    {
      return (DateTime)Sql.Scalar("select coalesce(max(startedAt), localtimestamp - interval '1 day') from jobs where typeName = @p0 and finishedAt is not null", typeName);
    }

    public static bool WasJobSuccessfullyExecuted(string typeName, DateTime since)
    {
      return Sql.Scalar("select 1 from jobs where typeName = @p0 and resultCode = 0 and finishedAt >= @p1", typeName, since) != null;
    }

    /// <summary>When the last successful run before the date began, for all mandators or the given one.</summary>
    public static DateTime? GetLastSuccessfulJobRun(string typeName, Guid? mandatorId, DateTime? before)
    {
      var result = Sql.Scalar(@"select max(startedAt) from jobs where typeName = @p0 and resultCode = 0 and startedAt < coalesce(@p2::timestamp, localtimestamp)
        and (parameters is null or parameters not ilike '%mandator=%' or parameters ilike '%mandator=' || (select name from mandators where id = @p1::uuid) || '%'
          or parameters ilike '%mandator=' || @p1::uuid || '%')", typeName, mandatorId, before);
      return result == DBNull.Value ? (DateTime?)null : (DateTime)result;
    }
  }

  public class Feature
  {
    private readonly Func<string, string> _getSetting;
    private readonly string _key;

    internal Feature(Func<string, string> getSetting, string key)
    {
      _getSetting = getSetting;
      _key = key;
    }

    public bool Enabled()
    {
      return CommonHelper.GetBool(_getSetting(_key));
    }
  }
}

namespace Veldabex.BizObjects.Configuration
{
  /// <summary>The settings tree over the mandator's settings; each key is the member's path.</summary>
  public class VeldabexSettings
  {
    public VeldabexSettings(Func<string, string> getSetting)
    {
      Features = new FeatureSettings { Recertification = new Feature(getSetting, "Features.Recertification"), MSTeams = new Feature(getSetting, "Features.MSTeams") };
      Jobs = new JobSettings { QualificationNotifications = new QualificationNotificationSettings(getSetting) };
      AdminTool = new AdminToolSettings { DefaultValues = new DefaultValueSettings(getSetting) };
    }

    public FeatureSettings Features { get; private set; }
    public JobSettings Jobs { get; private set; }
    public AdminToolSettings AdminTool { get; private set; }

    public class FeatureSettings
    {
      public Feature Recertification { get; internal set; }
      public Feature MSTeams { get; internal set; }
    }

    public class JobSettings
    {
      public QualificationNotificationSettings QualificationNotifications { get; internal set; }
    }

    public class QualificationNotificationSettings
    {
      private readonly Func<string, string> _getSetting;

      internal QualificationNotificationSettings(Func<string, string> getSetting)
      {
        _getSetting = getSetting;
      }

      public List<int> GetAvailableUserStatusesForNotifications()
      {
        return (_getSetting("Jobs.QualificationNotifications.UserStatuses") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
      }

      public bool ExcludeLockedUsersFromNotifications
      {
        get { return CommonHelper.GetBool(_getSetting("Jobs.QualificationNotifications.ExcludeLockedUsersFromNotifications")); }
      }
    }

    public class AdminToolSettings
    {
      public DefaultValueSettings DefaultValues { get; internal set; }
    }

    public class DefaultValueSettings
    {
      private readonly Func<string, string> _getSetting;

      internal DefaultValueSettings(Func<string, string> getSetting)
      {
        _getSetting = getSetting;
      }

      public bool StatusYearResetActive { get { return CommonHelper.GetBool(_getSetting("AdminTool.DefaultValues.StatusYearResetActive")); } }
      public int YearResetStatusFirstAlertWeeks { get { return CommonHelper.GetInt(_getSetting("AdminTool.DefaultValues.YearResetStatusFirstAlertWeeks"), 0); } }
      public int YearResetStatusSecondAlertWeeks { get { return CommonHelper.GetInt(_getSetting("AdminTool.DefaultValues.YearResetStatusSecondAlertWeeks"), 0); } }
      public bool CalendarYearlyRecertificationActive { get { return CommonHelper.GetBool(_getSetting("AdminTool.DefaultValues.CalendarYearlyRecertificationActive")); } }
    }
  }
}

namespace Veldabex.Web.UI
{
  public class AppUser
  {
    public AppUser(Veldabex.BizObjects.Mandator mandator, int userId, int languageId)
    {
      Mandator = mandator;
      UserId = userId;
      LanguageId = languageId;
    }

    public Veldabex.BizObjects.Mandator Mandator { get; private set; }
    public int UserId { get; private set; }
    public int LanguageId { get; private set; }

    public string ResourceString(string key)
    {
      return Mandator.ResourceString(LanguageId, key);
    }

    public string ResourceStringWithSeparator(string key)
    {
      return ResourceString(key) + ":";
    }

    public string GetDateTimeString(DataRow row, string column, bool dateOnly)
    {
      var localization = new Localization(LanguageId, Mandator.ResourceString);
      var date = CommonHelper.GetDate(row[column]);
      return date.HasValue ? date.Value.ToString(dateOnly ? localization.ShortDateOnlyFormat : localization.ShortDateTimeFormat) : "";
    }
  }

  public class Localization
  {
    private readonly Func<int, string, string> _resourceString;

    public Localization(int languageId, Func<int, string, string> resourceString)
    {
      LanguageId = languageId;
      _resourceString = resourceString;
    }

    public int LanguageId { get; private set; }
    public string ShortDateTimeFormat { get { return _resourceString(LanguageId, "ShortDateTimeFormatString"); } }
    public string ShortDateOnlyFormat { get { return _resourceString(LanguageId, "ShortDateFormatString"); } }
  }
}

namespace Veldabex.BizObjects.Logic { internal class Placeholder { } }
namespace Veldabex.BizObjects.Jobs { internal class Placeholder { } }
namespace Veldabex.BizObjects.AppUser { internal class Placeholder { } }
