/*
 * Builds SMTP clients and mail addresses for a chosen MailType. UTF8 yields a client with
 * SmtpDeliveryFormat.International and addresses whose display name is encoded as UTF-8. Every
 * other value yields plain SmtpClient and MailAddress subclasses with default settings.
 */
using System.Net.Mail;

namespace Veldabex.Jobs.JobsLib.Mail
{
  internal static class MailFactories
  {
    public enum MailType { ASCII, UTF8 };
    public static SmtpClient SmtpClientInstance(MailType type, string smtpServer)
    {
      // Any value other than UTF8, including an out-of-range enum cast, falls through to the ASCII
      // types.
      if (type == MailType.UTF8)
        return new UTF8.MailClient(smtpServer);
      else
        return new ASCII.MailClient(smtpServer);
    }

    public static MailAddress MailAddressInstance(MailType type, string eMail, string friendlyName = null)
    {
      if (type == MailType.UTF8)
        return new UTF8.MailAddress(eMail, friendlyName);
      else
        return new ASCII.MailAddress(eMail, friendlyName);
    }
  }

  public static class UTF8
  {
    public class MailClient : SmtpClient
    {
      public MailClient(string smtpServer)
        : base(smtpServer)
      {
        // International lets the client send non-ASCII addresses when the server supports
        // SMTPUTF8.
        this.DeliveryFormat = SmtpDeliveryFormat.International;
      }
    }
    public class MailAddress : System.Net.Mail.MailAddress
    {
      public MailAddress(string eMail, string friendlyName = null)
        : base(eMail, friendlyName, System.Text.Encoding.UTF8) { }
    }
  }

  public static class ASCII
  {
    public class MailClient : SmtpClient
    {
      public MailClient(string smtpServer)
        : base(smtpServer)
      { }
    }
    public class MailAddress : System.Net.Mail.MailAddress
    {
      public MailAddress(string eMail, string friendlyName = null)
        : base(eMail, friendlyName) { }
    }
  }
}
