// Stand-in for BRIVOVIK's exchanger web services and for Microsoft Teams' chats (neither can be had): both work on the stand-in tables of sql/60_external.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.Exchangers;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace BrivovikLib
{
  public interface IExchanger
  {
    bool SimulateExporter { get; set; }
    void JobRun(Veldabex.Web.UI.AppUser user);
    void ChangeExchangerState(bool running);
  }

  public static class ExchangeFactory
  {
    public static IExchanger CreateExporter(Mandator mandator, string exchangeLogic, Guid qualificationId)
    {
      return new Exchanger(mandator, exchangeLogic, qualificationId);
    }
  }

  public class DuplicateException : Exception
  {
    public DuplicateException(string message) : base(message)
    {
    }
  }

  internal class Exchanger : IExchanger
  {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Exchanger));
    private readonly Mandator _mandator;
    private readonly string _logic;
    private readonly Guid _qualificationId;

    internal Exchanger(Mandator mandator, string logic, Guid qualificationId)
    {
      _mandator = mandator;
      _logic = logic;
      _qualificationId = qualificationId;
    }

    public bool SimulateExporter { get; set; }

    public void JobRun(Veldabex.Web.UI.AppUser user)
    {
      if (Sql.Run("update exchangers set is_running = true where qualification_id = @p0 and codeKey = @p1 and not is_running", _qualificationId, _logic) == 0)
      {
        throw new DuplicateException(string.Format("Exchanger {0} of qualification {1} is running", _logic, _qualificationId));
      }
      var users = _logic.EndsWith("Progress")
        ? "select uq.user_id, uq.educationTime from user_qualifications uq join users u on u.id = uq.user_id where uq.qualification_id = @p0"
        : "select id, null::int from users where mandator_id = @p2" + (_logic == ExchangerType.ExchangeLogic.ExportAllEmployees.ToString() ? "" : _logic == ExchangerType.ExchangeLogic.ExportAdministrators.ToString() ? " and is_admin" : " and not is_admin");
      if (SimulateExporter)
      {
        var rows = Sql.Table(users, _qualificationId, _logic, _mandator.Id).AsEnumerable();
        log.InfoFormat("Simulation of exchanger {0} for qualification {1}: would export users {2}", _logic, _qualificationId, string.Join(", ", rows.Select(r => r[0])));
        return;
      }
      var count = Sql.Run("insert into exchanger_exports (qualification_id, codeKey, user_id, educationTime, exported_by) select @p0, @p1, x.*, @p3 from (" + users + ") x",
        _qualificationId, _logic, _mandator.Id, user.UserId);
      log.InfoFormat("Exchanger {0} for qualification {1} exported {2} users", _logic, _qualificationId, count);
    }

    public void ChangeExchangerState(bool running)
    {
      Sql.Run("update exchangers set is_running = @p2 where qualification_id = @p0 and codeKey = @p1", _qualificationId, _logic, running);
    }
  }
}

namespace Veldabex.BizObjects.Model.Exchangers
{
  public static class ExchangerType
  {
    public enum Type
    {
      Tpm
    }

    public enum ExchangeLogic
    {
      StartProgress,
      Progress,
      FinishProgress,
      ExportAdministrators,
      ExportAdministratorsOrdinaryEmployees,
      ExportAllEmployees
    }
  }

  public class ExchangeManager
  {
    public List<string> AvailableExchangers { get; set; }
  }
}

namespace Veldabex.BizObjects
{
  public partial class Mandator
  {
    public ExchangeManager ExchangeManager
    {
      get
      {
        var codeKeys = Sql.Table("select e.codeKey from exchangers e join qualifications q on q.id = e.qualification_id where q.mandator_id = @p0", Id);
        return new ExchangeManager { AvailableExchangers = codeKeys.AsEnumerable().Select(r => r[0].ToString()).ToList() };
      }
    }
  }

  public static class BOExchanger
  {
    public static DataTable GetExchangers(Mandator mandator, Guid qualificationId)
    {
      return Sql.Table("select e.* from exchangers e join qualifications q on q.id = e.qualification_id where q.mandator_id = @p0 and e.qualification_id = @p1", mandator.Id, qualificationId);
    }
  }

  static partial class BOQualifications
  {
    public static DataTable SelectAll(Guid mandatorId)
    {
      return Sql.Table("select * from qualifications where mandator_id = @p0 order by name", mandatorId);
    }
  }
}

namespace Veldabex.BizObjects.MsTeams
{
  public class ChatParticipantsChange
  {
    private readonly int _changes;

    internal ChatParticipantsChange(int changes)
    {
      _changes = changes;
    }

    public bool WereParticpantsChanged()
    {
      return _changes > 0;
    }
  }

  public static class ChatManager
  {
    public static Task<Result<ChatParticipantsChange>> ChangeChatParticipants(Feature msTeams, string teamsChatId, List<AadUserConversationMember> members, bool addMembers)
    {
      var ids = members.Select(m => m.UserId).ToArray();
      var changes = Sql.Run("delete from teams_chat_members where teams_chat_id = @p0 and azure_id <> all(@p1)", teamsChatId, ids);
      if (addMembers)
      {
        changes += Sql.Run("insert into teams_chat_members select @p0, x from unnest(@p1) x except select teams_chat_id, azure_id from teams_chat_members where teams_chat_id = @p0", teamsChatId, ids);
      }
      return Task.FromResult(Result<ChatParticipantsChange>.Ok(new ChatParticipantsChange(changes)));
    }
  }

  public static class BOChats
  {
    public static Dictionary<string, List<AadUserConversationMember>> GetChatTGMembershipChanges(Guid mandatorId, DateTime? since)
    {
      var rows = Sql.Table(@"select distinct c.teams_chat_id, u.azure_id from chats c
        join chat_target_groups ct on ct.chat_id = c.id
        left join target_group_members m on m.target_group_id = ct.target_group_id and m.removed is null
        left join users u on u.id = m.user_id
        where c.mandator_id = @p0 and c.deleted is null and c.teams_chat_id is not null and exists (select 1 from chat_target_groups ct2
          join target_group_members m2 on m2.target_group_id = ct2.target_group_id where ct2.chat_id = c.id and (@p1::timestamp is null or m2.added > @p1 or m2.removed > @p1))", mandatorId, since);
      return rows.AsEnumerable().GroupBy(r => r["teams_chat_id"].ToString()).ToDictionary(g => g.Key,
        g => g.Where(r => r["azure_id"] != DBNull.Value).Select(r => new AadUserConversationMember { UserId = r["azure_id"].ToString() }).ToList());
    }

    public static Result<IEnumerable<Tuple<Guid, string>>> GetDeletedChats(Guid mandatorId, DateTime? since)
    {
      var rows = Sql.Table("select id, teams_chat_id from chats where mandator_id = @p0 and deleted > coalesce(@p1::timestamp, '-infinity')", mandatorId, since);
      return Result<IEnumerable<Tuple<Guid, string>>>.Ok(rows.AsEnumerable().Select(r => Tuple.Create((Guid)r["id"], r["teams_chat_id"] as string)).ToList());
    }
  }
}
