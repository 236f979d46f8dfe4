using System;
using System.Data;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Xunit;

namespace Veldabex.Jobs.Tests
{
  public class NotificationJobsTests
  {
    private readonly Guid _mandatorId;

    public NotificationJobsTests()
    {
      TestDb.Reset();
      _mandatorId = (Guid)TestDb.Table("insert into mandators (name) values ('Alpha') returning id").Rows[0]["id"];
      TestDb.Exec("insert into users (id, mandator_id, firstname, lastname, email, language_id) values (7, @p0, 'Ann', 'Lee', 'ann@example.org', 1033), (8, @p0, 'Bo', 'Kim', null, 1031)", _mandatorId);
    }

    private DataTable Mails()
    {
      return TestDb.Table("select * from mails order by created, mailTo");
    }

    private Veldabex.Core.Result Send(string key, int userId, int languageId)
    {
      var user = new AffectedUser(userId, "", "Lee", "Ann", languageId, mandatorId: _mandatorId);
      var context = new ModuleNotificationContext("Safety", "passed", "", "", Guid.NewGuid(), user, _mandatorId);
      var combiner = new MessagePlaceholderCombiner<IModuleNotificationContext>(context, new ModuleMailFactory(), new ActionExecutingUser());
      return new CoordinatedMailSender(key, context, combiner).SendEmail(new MailRecipient { UserId = userId, LanguageId = languageId });
    }

    [Fact]
    public void TheTemplateIsTakenInTheLanguageElseTheDefaultElseTheBaseAndAMissingOneFails()
    {
      TestDb.Exec(@"insert into mail_templates (codekey, language_id, subject, body, base_codekey) values
        ('K', 1031, 'Hallo {firstname}', '{title}: {status} {unknown}', null), ('K', 1033, 'Hello {firstname}', '{title}', null), ('V', 1033, 'Variant', 'V', 'K')");

      Assert.True(Send("K", 7, 1033).Success);
      Assert.True(Send("K", 7, 1036).Success);
      Assert.True(Send("V", 7, 1031).Success);
      Assert.True(Send("V", 7, 1033).Success);
      var missing = Send("Nope", 7, 1033);
      Assert.False(missing.Success);
      Assert.Contains("Nope", missing.Error);
      Assert.False(Send("K", 8, 1031).Success);

      var mails = Mails();
      Assert.Equal(4, mails.Rows.Count);
      Assert.Equal(new object[] { "ann@example.org", "Hello Ann", "Safety" }, new[] { mails.Rows[0]["mailTo"], mails.Rows[0]["subject"], mails.Rows[0]["body"] });
      Assert.Equal(new object[] { "Hallo Ann", "Safety: passed {unknown}" }, new[] { mails.Rows[1]["subject"], mails.Rows[1]["body"] });
      Assert.Equal("Hallo Ann", mails.Rows[2]["subject"]);
      Assert.Equal("Variant", mails.Rows[3]["subject"]);
      Assert.Equal(_mandatorId, mails.Rows[2]["mandator_id"]);
    }
  }
}
