// Stand-in for the BRIVOVIK exchangers, the MS Teams chat management and the qualifications list they use.
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.Exchangers;
using Veldabex.Core;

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
      throw new NotImplementedException();
    }
  }

  public class DuplicateException : Exception
  {
    public DuplicateException(string message) : base(message)
    {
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
        throw new NotImplementedException();
      }
    }
  }

  public static class BOExchanger
  {
    public static DataTable GetExchangers(Mandator mandator, Guid qualificationId)
    {
      throw new NotImplementedException();
    }
  }

  static partial class BOQualifications
  {
    public static DataTable SelectAll(Guid mandatorId)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.MsTeams
{
  public class ChatParticipantsChange
  {
    public bool WereParticpantsChanged()
    {
      throw new NotImplementedException();
    }
  }

  public static class ChatManager
  {
    public static Task<Result<ChatParticipantsChange>> ChangeChatParticipants(Feature msTeams, string teamsChatId, List<Microsoft.Graph.AadUserConversationMember> members, bool addMembers)
    {
      throw new NotImplementedException();
    }
  }

  public static class BOChats
  {
    public static Dictionary<string, List<Microsoft.Graph.AadUserConversationMember>> GetChatTGMembershipChanges(Guid mandatorId, DateTime? since)
    {
      throw new NotImplementedException();
    }

    public static Result<IEnumerable<Tuple<Guid, string>>> GetDeletedChats(Guid mandatorId, DateTime? since)
    {
      throw new NotImplementedException();
    }
  }
}
