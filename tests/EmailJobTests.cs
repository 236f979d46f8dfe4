/*
 * Runs the mail-sending job against the test database and a local SMTP sink, then checks both the
 * rows it writes back and the raw messages the sink receives. Each test resets the database and
 * inserts mandator Alpha, whose fixed id is the one Queue writes into every mail row. RunEmailJob
 * writes a config file for the requested settings and runs the job inside a separate AppDomain
 * built on that file. The domain runs RunInDomain and hands the rendered log messages back through
 * domain data. The sink and the domain cache are static, so they outlive single tests and are
 * cleared or reused as needed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using log4net.Appender;
using log4net.Config;
using Veldabex.DataAccess;
using Xunit;

namespace Veldabex.Jobs.Tests
{
  public class EmailJobTests
  {
    /// <summary>
    /// Shared by every test; its Port goes into each generated config, and the constructor empties
    /// its mails and refusal before each test.
    /// </summary>
    private static readonly SmtpSink Sink = new SmtpSink();
    /// <summary>
    /// Domains keyed by the settings joined with "|", so a call with the same settings reuses a
    /// domain and its config instead of building a new one.
    /// </summary>
    private static readonly Dictionary<string, AppDomain> Domains = new Dictionary<string, AppDomain>();
    /// <summary>
    /// Static fields are separate in each AppDomain, so this is null the first time RunInDomain
    /// runs in a fresh domain.
    /// </summary>
    private static MemoryAppender _log;

    public EmailJobTests()
    {
      TestDb.Reset();
      TestDb.Exec("insert into mandators (id, name) values ('00000000-0000-0000-0000-00000000000a', 'Alpha')");
      // Clearing RefuseTo keeps a refusal set by an earlier test from rejecting mails in this one.
      Sink.Mails.Clear();
      Sink.RefuseTo = null;
    }

    /// <summary>Runs EmailJob through ProcessJobs in an AppDomain whose config holds the mail settings for the sink and these
    /// (Mono neither rereads a changed config nor unloads such a domain safely: one domain per settings); returns the log.</summary>
    private static string[] RunEmailJob(params string[] settings)
    {
      AppDomain domain;
      if (!Domains.TryGetValue(string.Join("|", settings), out domain))
      {
        var values = new Dictionary<string, string> { { "MailSmtpServer", "127.0.0.1" }, { "MailSmtpServerPort", Sink.Port.ToString() }, { "MailSender", "noreply@veldabex.local" }, { "SendAlternateViewWithText", "true" } };
        // Settings come as key/value pairs and override the defaults above; an odd count throws
        // when reading settings[i + 1].
        for (int i = 0; i < settings.Length; i += 2)
        {
          values[settings[i]] = settings[i + 1];
        }
        var config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
        // Removing every existing appSettings element before adding the new one leaves only the
        // values built above for the job to read.
        config.Root.Elements("appSettings").Remove();
        config.Root.Add(new XElement("appSettings", values.Select(v => new XElement("add", new XAttribute("key", v.Key), new XAttribute("value", v.Value)))));
        // Domains.Count numbers the files, so the first domain gets EmailJob0.config and no later
        // domain overwrites an earlier file.
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EmailJob" + Domains.Count + ".config");
        config.Save(file);
        domain = Domains[string.Join("|", settings)] = AppDomain.CreateDomain(file, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
      }
      domain.DoCallBack(RunInDomain);
      // The string[] stored by RunInDomain crosses the domain boundary through SetData and
      // GetData.
      return (string[])domain.GetData("log");
    }

    private static void RunInDomain()
    {
      // Logging and the connection string are set up once per domain, because _log stays set for
      // later runs in that domain.
      if (_log == null)
      {
        _log = new MemoryAppender();
        BasicConfigurator.Configure(_log);
        Database.SetSqlConnectionStringForTesting(TestDb.ConnectionString);
      }
      // Clearing first means the returned log holds only this run's messages.
      _log.Clear();
      TestDb.RunJob("Veldabex.Jobs.JobsLib.EmailJob");
      AppDomain.CurrentDomain.SetData("log", _log.GetEvents().Select(e => e.RenderedMessage).ToArray());
    }

    private static Guid Queue(string to, string columns = "", params object[] values)
    {
      var names = string.Concat(values.Select((v, i) => ", @p" + (i + 1)));
      return (Guid)TestDb.Table("insert into mails (mandator_id, codekey, subject, body, mailTo" + columns + ") values ('00000000-0000-0000-0000-00000000000a', 'Test.Mail', 'Hello', 'Hello <b>Anna</b>', @p0" + names + ") returning id",
        new object[] { to }.Concat(values).ToArray()).Rows[0][0];
    }

    private static Guid AddFile(string name)
    {
      return (Guid)TestDb.Table("insert into files (filename, mimeType, filedata) values (@p0, 'text/plain', @p1) returning id", name, Encoding.UTF8.GetBytes("data of " + name)).Rows[0][0];
    }

    private static string Result(Guid mail)
    {
      // Reads back the job's outcome as "code message", such as "200 Sent", trimming any trailing
      // whitespace.
      return TestDb.Table("select resultCode || ' ' || resultMessage from mails where id = @p0", mail).Rows[0][0].ToString().TrimEnd();
    }

    private static string[] Attachments(SmtpSink.Mail mail)
    {
      // Takes every filename= token from the raw message up to the next whitespace, in order of
      // appearance.
      return Regex.Matches(mail.Data, "filename=(\\S+)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
    }

    [Fact]
    public void TheJobSendsTheQueuedMailsAndRecordsEachResult()
    {
      string a = AddFile("a.txt").ToString(), b = AddFile("b.txt").ToString();
      // The attachment list holds a twice plus a value that is not a GUID, so the assertions below
      // expect only a.txt and b.txt.
      var full = Queue("anna@x.test; bert@x.test", ", mailCC, mailBCC, mailFrom, mailFromFriendlyName, attachmentIds, additionalHeaders",
        "cleo@x.test", "dora@x.test", "hr@x.test", "HR Team", string.Join(",", a, b, a, "nonsense"), "X-Veldabex-Id:42");
      var calendar = Queue("emil@x.test", ", alternateViewMIME, alternateViewContents", "text/calendar", "BEGIN:VCALENDAR");
      // A recipient of a single space counts as no address at all.
      var blank = Queue(" ");

      RunEmailJob();

      Assert.Equal("0 result=Ok.", TestDb.Table("select resultCode || ' ' || resultMessage from jobs").Rows[0][0]);
      Assert.Equal(new[] { "200 Sent", "200 Sent", "-1 No recipient address found" }, new[] { full, calendar, blank }.Select(Result));
      // All three mails are expected to carry processId 1, including the one that failed.
      Assert.Equal(3, TestDb.Table("select * from mails where processId = 1").Rows.Count);
      var mail = Sink.Mails.Single(m => m.Recipients.Contains("anna@x.test"));
      Assert.Equal(new[] { "anna@x.test", "bert@x.test", "cleo@x.test", "dora@x.test" }, mail.Recipients);
      foreach (var text in new[] { "From: \"HR Team\" <hr@x.test>", "Cc: cleo@x.test", "X-Veldabex-Id: 42", "\nHello Anna\n", "content-type: text/html" })
      {
        Assert.Contains(text, mail.Data);
      }
      // dora is only the BCC address: it must reach the sink as an envelope recipient but must not
      // appear anywhere in the message text.
      Assert.DoesNotContain("dora", mail.Data);
      Assert.Equal(new[] { "a.txt", "b.txt" }, Attachments(mail));
      mail = Sink.Mails.Single(m => m.Recipients.Contains("emil@x.test"));
      Assert.Contains("From: noreply@veldabex.local", mail.Data);
      Assert.Contains("\nHello <b>Anna</b>\n", mail.Data);
      // With SendAlternateViewWithText on and no other alternate-view setting, the calendar view
      // is expected as the attachment training.ics.
      Assert.Equal(new[] { "training.ics" }, Attachments(mail));
      // Only sent mails get a notification row. For the first mail, the sender column holds the
      // friendly name; for the second, it holds the default sender address.
      Assert.Equal(new[] { "anna@x.test; bert@x.test|cleo@x.test|dora@x.test|HR Team|Hello|Test.Mail", "emil@x.test|||noreply@veldabex.local|Hello|Test.Mail" },
        TestDb.Table("select concat_ws('|', mailTo, mailCC, mailBCC, sender, subject, codekey) from mail_notifications order by sender").Rows.Cast<DataRow>().Select(r => r[0]));
    }

    [Fact]
    public void TheJobFailsWhenItCannotFetchTheMails()
    {
      TestDb.Exec("drop table mails cascade");

      // the set stop event ends the job's loop once the first fetch is done
      var job = TestDb.RunJob("Veldabex.Jobs.JobsLib.EmailJob", stopEvent: new ManualResetEvent(true));

      Assert.Equal(-999, job["resultCode"]);
      // 42P01 is the PostgreSQL SQLSTATE for an undefined table, so the stored message must come
      // from the failed fetch.
      Assert.StartsWith("result=42P01", job["resultMessage"].ToString());
    }

    [Fact]
    public void BlankRecipientsAndRefusedMailsAreMarkedIncompletedWhileTheOthersGoOut()
    {
      Sink.RefuseTo = "spam@x.test";
      var mails = new[] { Queue(null), Queue(""), Queue(" ; ;"), Queue("spam@x.test"), Queue(";anna@x.test;") };

      RunEmailJob();

      var blank = "-1 No recipient address found";
      Assert.Equal(new[] { blank, blank, blank, "-1 554 5.7.1 Mail to spam@x.test refused", "200 Sent" }, mails.Select(Result));
      Assert.Equal("anna@x.test", Sink.Mails.Single().Recipients.Single());
      // The refused mail gets no notification row; only the one sent mail does.
      Assert.Equal(mails[4], TestDb.Table("select mail_id from mail_notifications").Rows.Cast<DataRow>().Single()[0]);
    }

    [Fact]
    public void DuplicateAndInvalidAttachmentIdsAndHeadersWithoutValueAreLeftOut()
    {
      var a = AddFile("a.txt");
      // The attachment list holds a duplicate, a value that is not a GUID, and a random GUID with
      // no file. Headers are "name:value" entries split on "|"; entries with an empty value, a
      // blank value or an empty name are expected to be dropped.
      var mail = Queue("anna@x.test", ", attachmentIds, additionalHeaders", string.Join(",", a, "nonsense", a, Guid.NewGuid()), "X-One:1|X-Empty:|X-Blank: |:orphan|X-Two: 2");

      var log = RunEmailJob();

      Assert.Equal("200 Sent", Result(mail));
      var data = Sink.Mails.Single().Data;
      Assert.Equal(new[] { "a.txt" }, Attachments(Sink.Mails.Single()));
      Assert.Contains(log, l => l.StartsWith("Invalid Attachment GUID 'nonsense'"));
      Assert.Contains(log, l => l.StartsWith("There was a duplicate Attachment GUID '" + a));
      Assert.Contains("X-One: 1", data);
      Assert.Contains("X-Two: 2", data);
      Assert.DoesNotContain("X-Empty", data);
      Assert.DoesNotContain("X-Blank", data);
      Assert.DoesNotContain("orphan", data);
    }

    [Fact]
    public void TheSettingsChooseTheMailTypeAndHowAnAlternateViewIsSent()
    {
      // Each type gives a different settings key, so every iteration runs in its own domain. The
      // database and sink are not reset between iterations, so the checks use the last sink mail.
      foreach (var type in new[] { "UTF8", "1", "Latin1" })
      {
        var mail = Queue("anna@x.test", ", alternateViewMIME, alternateViewContents", "text/calendar", "BEGIN:VCALENDAR");

        var log = RunEmailJob("MailSmtpServerType", type, "SendAlternateViewAsAttachment", "false", "SendAlternateViewWithText", "false");

        Assert.Equal("200 Sent", Result(mail));
        // UTF8 and "1" are both expected to log the UTF8 approach; Latin1 is expected to log no
        // such line, so FirstOrDefault yields null.
        var expected = type == "Latin1" ? null : "using 'UTF8' formating approach";
        Assert.Equal(expected, log.Where(l => l.StartsWith("Reading MailSmtpServerType")).Select(l => l.Substring(l.IndexOf("using"))).FirstOrDefault());
        var data = Sink.Mails.Last().Data;
        Assert.Contains("content-type: text/html", data);
        Assert.Contains("content-type: text/calendar", data);
        Assert.Empty(Attachments(Sink.Mails.Last()));
      }
    }
  }
}
