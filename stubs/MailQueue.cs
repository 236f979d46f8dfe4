// Stand-in for the platform's mail queue: BOMail, BOFiles, Cryptor and the mail header keys.
using System;
using System.Data;

namespace Veldabex.BizObjects
{
  public static class BOMail
  {
    public enum ResultState
    {
      Incompleted
    }

    public static DataSet GetNextMailToSend(int processId)
    {
      throw new NotImplementedException();
    }

    public static void SetResult(Guid id, ResultState state, string message)
    {
      throw new NotImplementedException();
    }

    public static void SetResult(Guid id, int state, string message)
    {
      throw new NotImplementedException();
    }

    public static void AddMailToNotifications(Guid id, Guid mandatorId, string to, string cc, string bcc, string sender, string subject, string contentKey)
    {
      throw new NotImplementedException();
    }
  }

  public static partial class BOFiles
  {
    public static DataRow SelectFile(Guid fileId)
    {
      throw new NotImplementedException();
    }
  }

  public static class Cryptor
  {
    public static string Decrypt(string encrypted)
    {
      throw new NotImplementedException();
    }
  }
}

namespace Veldabex.BizObjects.Mail
{
  public static class MessageHeader
  {
    public static class MailMessageKeys
    {
      public const string KeyValueSplitter = ":";
      public const string KeyValueDelimiter = "|";
    }
  }
}
