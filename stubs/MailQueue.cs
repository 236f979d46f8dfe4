// Stand-in for the platform's mail queue (BOMail, BOFiles, MessageHeader); its Cryptor is plain Base64, reversible, no encryption.
using System;
using System.Data;
using System.Text;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
  public static class BOMail
  {
    public enum ResultState
    {
      Incompleted = -1
    }

    public static DataSet GetNextMailToSend(int processId)
    {
      var mails = new DataSet();
      mails.Tables.Add(Sql.Table(@"update mails set processId = @p0
        where id in (select id from mails where processId is null order by created limit 10 for update skip locked) returning *", processId));
      return mails;
    }

    public static void SetResult(Guid id, ResultState state, string message)
    {
      SetResult(id, (int)state, message);
    }

    public static void SetResult(Guid id, int state, string message)
    {
      Sql.Run("update mails set resultCode = @p1, resultMessage = @p2 where id = @p0", id, state, message);
    }

    public static void AddMailToNotifications(Guid id, Guid mandatorId, string to, string cc, string bcc, string sender, string subject, string contentKey)
    {
      Sql.Run("insert into mail_notifications (mail_id, mandator_id, mailTo, mailCC, mailBCC, sender, subject, codekey) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
        id, mandatorId, to, cc, bcc, sender, subject, contentKey);
    }
  }

  public static partial class BOFiles
  {
    public static DataRow SelectFile(Guid fileId)
    {
      return Sql.Row("select * from files where id = @p0", fileId);
    }

    internal static Guid Store(Guid mandatorId, string fileName, string text)
    {
      return (Guid)Sql.Scalar("insert into files (mandator_id, filename, mimeType, filedata) values (@p0, @p1, 'text/csv', @p2) returning id",
        mandatorId, fileName, Encoding.UTF8.GetBytes(text));
    }
  }

  public static class Cryptor
  {
    public static string Decrypt(string encrypted)
    {
      return Encoding.UTF8.GetString(Convert.FromBase64String(encrypted));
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
