/*
 * Sends queued e-mails from the database in batches until none remain or a stop is signalled. Run
 * calls SendOne repeatedly. Each call reads the mail formatting type from configuration, fetches
 * the next batch for this process through BOMail.GetNextMailToSend, then builds, sends and records
 * each row with its own MailMessage and SmtpClient. Attachment bytes come from GetAttachmentData
 * and are cached in _attachments for the life of the instance. A failure on one row marks only
 * that mail Incompleted, while a failure fetching mails or storing a result is rethrown and ends
 * the job.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Reflection;
using System.Text;
using System.Threading;
using Veldabex.BizObjects.Mail;
using Veldabex.Core.Interfaces;
using Veldabex.Jobs.JobsLib.Mail;
using static Veldabex.Jobs.JobsLib.Mail.MailFactories;
using log4net;
using WELRODOR.Utils;
using System.Configuration;
using Veldabex.DataAccess;
using System.Collections.Generic;
using System.Linq;
using Veldabex.BizObjects;

namespace Veldabex.Jobs.JobsLib
{
    public class EmailJob : IVeldabexJob, IDisposable
    {
        /// <summary>
        /// Shared by all instances and by the static helpers below.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private int _warnTimeSpan;
        private int _errorTimeSpan;
        /// <summary>
        /// Set by Initialize and passed to BOMail.GetNextMailToSend, so each batch is requested for
        /// this process.
        /// </summary>
        private int _processId;
        /// <summary>
        /// Cache keyed by file GUID, kept across SendOne calls so an attachment used by many mails
        /// is read from BOFiles once. Only entries that have byte data are stored.
        /// </summary>
        private Dictionary<Guid, AttachmentData> _attachments = new Dictionary<Guid, AttachmentData>();



        /// <summary>
        /// The do-while runs SendOne before checking stopJob, so at least one batch is handled even
        /// if the stop is already signalled. WaitOne(0, false) polls without blocking. The stop is
        /// therefore seen only between batches, never in the middle of one.
        /// </summary>
        public void Run(string parameters, int processId, ManualResetEvent stopJob)
        {
            string connectionString = Database.SqlConnString;

            try
            {
                Initialize(processId, connectionString);

                log.DebugFormat("Starting processing mails: at: {0}", DateTime.Now.ToString("dd.MM.yyyy - HH:mm:ss"));

                // Send messages from toSend until no more are available
                do
                {
                } while (SendOne() && !stopJob.WaitOne(0, false));

                log.DebugFormat("Stopped processing mails at: {0}", DateTime.Now.ToString("dd.MM.yyyy - HH:mm:ss"));
            }
            catch (Exception e)
            {
                // Logged here and rethrown so the caller still sees the job as failed.
                log.Error("Caught exception while executing job - job terminated", e);
                throw;
            }
        }


        /// <summary>
        /// Must run before SendOne, which relies on _processId being set.
        /// </summary>
        public void Initialize(int processId, string connectionString)
        {
            _processId = processId;
        }


        /// <summary>
        /// Handles one batch. Returns false only when the fetch yields no dataset, no table or no
        /// rows. Otherwise it returns true, even if every mail in the batch failed, and Run asks
        /// for another batch.
        /// </summary>
        public bool SendOne()
        {
			// ASCII is the default. The setting is re-read on every call, so each batch uses the
			// current configuration.
			MailType mailType = MailType.ASCII;
			// Read dot net mail object type from configuration
			try
			{
				// The setting may hold a number or a member name. A number is used only if it is a
				// defined MailType value; otherwise ASCII stays. The name path is tried only when
				// no number was read. Any exception here, such as a null name reaching
				// Enum.IsDefined, also leaves ASCII.
				int? mailObjectTypeFromInt = CommonHelper.GetInt(ConfigurationManager.AppSettings["MailSmtpServerType"]);
				string mailObjectTypeAsString = ConfigurationManager.AppSettings["MailSmtpServerType"];

				if (mailObjectTypeFromInt != null)
				{
					if (Enum.IsDefined(typeof(MailType), mailObjectTypeFromInt.Value))
					{
						mailType = (MailType)mailObjectTypeFromInt.Value;
						log.DebugFormat("Reading MailSmtpServerType from configuration succeeded, using '{0}' formating approach", mailType.ToString());
					}
				}
				else if (Enum.IsDefined(typeof(MailType), mailObjectTypeAsString))
				{
					mailType = (MailType)Enum.Parse(typeof(MailType), mailObjectTypeAsString);
					log.DebugFormat("Reading MailSmtpServerType from configuration succeeded, using '{0}' formating approach", mailType.ToString());
				}
			}
			catch (Exception)
			{
				log.Debug("Reading MailSmtpServerType from configuration failed, using ASCII formating approach");
				mailType = MailType.ASCII;
			}

            DataSet nextMails = null;
            try
            {
                nextMails = BOMail.GetNextMailToSend(_processId);
                
                if (nextMails == null || nextMails.Tables.Count == 0 || nextMails.Tables[0].Rows.Count == 0)
                    return false; // Indicate that no more messages were found in the database

                foreach (DataRow dr in nextMails.Tables[0].Rows)
                {
                    // Read before the per-mail try. A row whose id is not a Guid therefore fails
                    // the whole batch through the outer catch instead of being marked.
                    Guid id = (Guid)dr["id"];
                    MailMessage msg = null;
                    SmtpClient client = null;
                    try //mail message
                    {
                        // DBNull columns become empty strings through ToString, which the
                        // emptiness checks below depend on.
                        string to = dr["mailTo"].ToString();
                        string from = dr["mailFrom"].ToString();

                        if (from == null || from.Equals(string.Empty))
                            from = ConfigurationManager.AppSettings["MailSender"];

                        string fromFriendlyName = dr["mailFromFriendlyName"].ToString();

                        // For example, " ; ;" splits into pieces that are all blank. The mail is
                        // marked Incompleted and skipped before any message is built.
                        if (string.IsNullOrEmpty(to) || string.IsNullOrWhiteSpace(to) ||
                            to.Split(';').All(s => string.IsNullOrEmpty(s) || string.IsNullOrWhiteSpace(s)))
                        {
                            BOMail.SetResult(id, BOMail.ResultState.Incompleted, "No recipient address found");
                            continue;
                        }
                        var tosEntries = to.Split(';').Where(s => !string.IsNullOrEmpty(s) && !string.IsNullOrWhiteSpace(s)).ToList();

                        msg = new MailMessage(MailFactories.MailAddressInstance(mailType, from, fromFriendlyName), MailFactories.MailAddressInstance(mailType, tosEntries[0], null));

                        for (int i = 1; i < tosEntries.Count; i++)
                        {
                            msg.To.Add(MailFactories.MailAddressInstance(mailType, tosEntries[i], null));
                        }

                        msg.Subject = dr["subject"].ToString();
                        string body = dr["body"].ToString();
                        // A null MIME column chooses the plain text and HTML pair; any value adds
                        // the stored alternate contents as well.
                        if (dr.IsNull("alternateViewMIME"))
                        {
                            HandleStandardHTMLMessage(msg, body);
                        }
                        else
                        {
                            HandleStandardAlternateViewMessage(msg, body, dr["alternateViewMIME"].ToString(),
                                                               dr["alternateViewContents"].ToString());
                        }

                        // CC and BCC use the same semicolon split and blank filtering, and an
                        // empty column adds nobody. The raw ccs and bccs strings are passed on to
                        // the notification history later.
                        string ccs = dr["mailCC"].ToString();
                        if (!ccs.Equals(string.Empty))
                        {
                            var ccList = ccs.Split(';').Where(s => !string.IsNullOrEmpty(s) && !string.IsNullOrWhiteSpace(s)).ToList();
                            foreach (var c in ccList)
                            {
                                msg.CC.Add(MailFactories.MailAddressInstance(mailType, c, null));
                            }
                        }
                        string bccs = dr["mailBCC"].ToString();
                        if (!bccs.Equals(string.Empty))
                        {
                            var bccList = bccs.Split(';').Where(s => !string.IsNullOrEmpty(s) && !string.IsNullOrWhiteSpace(s)).ToList();
                            foreach (var c in bccList)
                            {
                                msg.Bcc.Add(MailFactories.MailAddressInstance(mailType, c, null));
                            }
                        }

                        //NE-1705, multiple attachments per mail
                        string attachmentIds = dr["attachmentIds"].ToString();
                        // For example, "g1,g1,x" attaches g1 once, warns about the second g1 and
                        // logs "x" as an invalid GUID, but the mail is still sent. An id whose
                        // file has no data is skipped without a log here. An id enters
                        // usedAttachmentIds only after its attachment was actually added.
                        if (!attachmentIds.Equals(string.Empty))
                        {

                            var usedAttachmentIds = new List<Guid>();

                            foreach (var attachment in attachmentIds.Split(','))
                            {
                                var attachmentId = Guid.Empty;
                                if (Guid.TryParse(attachment, out attachmentId))
                                {
                                    //are there any duplicate PR attachement Guids? Don't add duplicates
                                    if (usedAttachmentIds.Contains(attachmentId))
                                    {
                                        log.Warn(string.Format("There was a duplicate Attachment GUID '{0}' found for the Mail with ID '{1}', which will be ignored for adding to the Mail iteself!", attachmentId, id.ToString()));
                                        continue;
                                    }
                                    
                                    Attachment attch = GetAttachment(attachmentId);
                                    if (attch != null)
                                    {
                                        msg.Attachments.Add(attch);
                                        usedAttachmentIds.Add(attachmentId);
                                    }
                                }
                                else
                                {
                                    log.Error(string.Format("Invalid Attachment GUID '{0}' found for Mail with ID '{1}'", attachment, id.ToString()));
                                }
                            }
                        }
						
						
                        //NE-2911, get additonal headers from database and prepare add them to e-mail message
						var additonalHeaderKeyValuePairs = new List<KeyValuePair<string, string>>();
						// Parsed only when the column is not DBNull; otherwise the list stays
						// empty and no header is added.
						if (dr["additionalHeaders"] != DBNull.Value)
						{
							additonalHeaderKeyValuePairs = CommonHelper.GetKeyValuePairsFromString(dr["additionalHeaders"].ToString(),
																				MessageHeader.MailMessageKeys.KeyValueSplitter,
																				MessageHeader.MailMessageKeys.KeyValueDelimiter);
						}
			            foreach (var headerKeyValuePair in additonalHeaderKeyValuePairs)
			            {
                            //ignore adding header items that have no values because this will produce an error later when the email is send
				            if (!string.IsNullOrWhiteSpace(headerKeyValuePair.Key) && !string.IsNullOrWhiteSpace(headerKeyValuePair.Value))
				            {
                                msg.Headers.Add(headerKeyValuePair.Key, headerKeyValuePair.Value);
				            }
			            }

                        // A fresh client per mail, disposed together with the message in the
                        // finally block.
                        client = MailFactories.SmtpClientInstance(mailType, ConfigurationManager.AppSettings["MailSmtpServer"]);

                        // Read / decrypt credentials to access smtp server

                        string smtpUser = ConfigurationManager.AppSettings["MailSmtpServerUser"];
                        // Credentials are set only when a user is configured. The password may
                        // come back as an empty string.
                        if (!string.IsNullOrEmpty(smtpUser))
                        {
                            string smtpPass = GetSmtpPassword();
                            client.Credentials = new System.Net.NetworkCredential(smtpUser, smtpPass);
                        }

                        // The comparison is exact and case-sensitive: "True" or "1" sets EnableSsl
                        // to false, and an empty setting leaves the client's default.
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MailSmtpServerSSL"]))
                        {
                            client.EnableSsl = (ConfigurationManager.AppSettings["MailSmtpServerSSL"] == "true");
                        }
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MailSmtpServerPort"]))
                        {
                            // Convert.ToInt32 throws FormatException on non-numeric text. The
                            // per-mail catch then records this mail as Incompleted.
                            client.Port = Convert.ToInt32(ConfigurationManager.AppSettings["MailSmtpServerPort"]);
                        }

                        // The check keeps the summary string from being built when debug logging
                        // is off.
                        if (log.IsDebugEnabled)
                        {
                            LogMailMessage(msg);
                        }

                        client.Send(msg);

                        //after email is send let's add the subject to our history
                        Guid mandatorId = (Guid)dr["mandator_id"];
                        string subject = dr["subject"].ToString();
                        string contentKey = dr["codekey"].ToString();
                        // The history shows the friendly name when there is one, otherwise the
                        // sender address, which may be the MailSender fallback.
                        string sender = string.IsNullOrEmpty(fromFriendlyName) ? from : fromFriendlyName;

                        BOMail.AddMailToNotifications(id, mandatorId, to, ccs, bccs, sender, subject, contentKey);

                        // Success is stored as the number 200, while failures use
                        // BOMail.ResultState.Incompleted.
                        BOMail.SetResult(id, 200, "Sent");
                    }
                    catch (Exception e)
                    {
                        // The exception message becomes the stored result text.
                        BOMail.SetResult(id, BOMail.ResultState.Incompleted, e.Message);
                        log.Error("Caught exception", e);
                        // As we do not re-try sending the mail we just continue sending any remaining messages.
                    }
                    finally
                    {
                        // MailMessage.Dispose also disposes its attachments and their streams. The
                        // cached byte arrays survive because GetAttachment wraps them in a new
                        // stream for each mail.
                        if (msg != null)
                            msg.Dispose();
                        if (client != null)
                            client.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e);
                // The mails can't be fetched or their results can't be stored: the job fails
                throw;
            }
            finally
            {
                // Runs on every path, including the early return false.
                if (nextMails != null)
                    nextMails.Dispose();
            }

            // There might be more messages to process
            return true;
        }

        /// <summary>
        /// The encrypted setting wins: if both are set, the decrypted one is returned. If only the
        /// plain one is set, it is returned as is. If neither is set, the result is an empty string
        /// and two info lines are logged.
        /// </summary>
        private static string GetSmtpPassword()
        {
            string result = string.Empty;

            string unencryptedPass = string.Empty;
            string encryptedPass = string.Empty;

            try { unencryptedPass = ConfigurationManager.AppSettings["MailSmtpServerPassword"]; } catch { unencryptedPass = string.Empty; }
            try { encryptedPass = ConfigurationManager.AppSettings["MailSmtpServerPasswordCrypted"]; } catch { encryptedPass = string.Empty; }

            if (string.IsNullOrEmpty(encryptedPass) && string.IsNullOrEmpty(unencryptedPass))
            {
                log.Info("Configuration does not have any password string, or no configuration available for the SMTP credentials!");
                log.Info("EMail SMTP communication will use not password for authentification!");
                result = string.Empty;
            }
            else
            {
                if (string.IsNullOrEmpty(encryptedPass) && !string.IsNullOrEmpty(unencryptedPass))
                {
                    result = unencryptedPass;
                }
                if (!string.IsNullOrEmpty(encryptedPass))
                {
                    result = BizObjects.Cryptor.Decrypt(encryptedPass);
                }
            }

            return result;
        }

        /// <summary>
        /// Writes one debug entry with subject, To, CC, attachment and alternate view counts, and
        /// the name and type of each. Bcc and body are not included.
        /// </summary>
        private void LogMailMessage(MailMessage mailMessage)
        {
            StringBuilder logMessage = new StringBuilder();
            logMessage.AppendFormat("Sending mail message: {0} to {1} (CC:{2})", mailMessage.Subject, mailMessage.To, mailMessage.CC);
            logMessage.AppendLine();
            logMessage.AppendFormat("# Attachments: {0}, # Alternate Views: {1}", mailMessage.Attachments.Count, mailMessage.AlternateViews.Count);
            logMessage.AppendLine();
            foreach (Attachment attachment in mailMessage.Attachments)
            {
                logMessage.AppendFormat(" Attachment Name: {0}, Content-Type: {1}", attachment.Name, attachment.ContentType);
                logMessage.AppendLine();
            }
            foreach (AlternateView av in mailMessage.AlternateViews)
            {
                logMessage.AppendFormat(" Alternate Content-Type: {0}", av.ContentType);
                logMessage.AppendLine();
            }
            log.Debug(logMessage);
        }

        /// <summary>
        /// Body gets the text with HTML stripped, and the HTML view wraps the original body in a
        /// fixed UTF-8 page, sent base64. Only "\r\n" becomes a break, so "Hi\r\nBye" becomes
        /// "Hi&lt;br /&gt;Bye" and a lone "\n" stays. The extra 512 characters of capacity cover
        /// the fixed wrapper markup.
        /// </summary>
        private static void HandleStandardHTMLMessage(MailMessage mailMessage, string body)
        {
            mailMessage.Body = HtmlStringTools.StripHTML(body, HtmlStringTools.EStripType.EntireContent);

            StringBuilder sb = new StringBuilder(body.Length + 512);
            sb.Append("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">");
            sb.Append("<HTML><HEAD><META http-equiv=Content-Type content=\"text/html; charset=utf-8\">");
            sb.Append("</HEAD><BODY><DIV style=\"font-family:Verdana;font-size:12px\">");
            sb.Append(body.Replace("\r\n", "<br />"));
            sb.Append("</DIV></BODY></HTML>");

            AlternateView av = AlternateView.CreateAlternateViewFromString(sb.ToString(), Encoding.UTF8, MediaTypeNames.Text.Html);
            av.TransferEncoding = TransferEncoding.Base64;
            mailMessage.AlternateViews.Add(av);

            log.DebugFormat("Sending message '{0}' with with HTML as alternate view", mailMessage.Subject);
        }

        /// <summary>
        /// With SendAlternateViewWithText on, only the raw body is set; otherwise the same text and
        /// HTML pair as the standard path is built. The stored alternate contents are then added on
        /// top.
        /// </summary>
        private static void HandleStandardAlternateViewMessage(MailMessage mailMessage, string body,
                                                               string alternateViewMIME, string alternateViewContents)
        {
            if (CommonHelper.GetBool(ConfigurationManager.AppSettings["SendAlternateViewWithText"]))
            { mailMessage.Body = body; }
            else
            { HandleStandardHTMLMessage(mailMessage, body); }

            // The ContentType constructor throws FormatException on a malformed MIME string, which
            // the per-mail catch records as Incompleted.
            ContentType alternateType = new ContentType(alternateViewMIME);

            // Any value other than exactly "false", including a missing setting, sends the
            // contents as an attachment named training.ics.
            if (ConfigurationManager.AppSettings["SendAlternateViewAsAttachment"] != "false")
            {
                Attachment av = Attachment.CreateAttachmentFromString(alternateViewContents, alternateType);
                av.Name = @"training.ics";
                mailMessage.Attachments.Add(av);

                log.DebugFormat("Sending message '{0}' with alternate view as attachment, contentType: {1}",
                                mailMessage.Subject, alternateType);
            }
            else
            {
                AlternateView av = AlternateView.CreateAlternateViewFromString(alternateViewContents, alternateType);
                mailMessage.AlternateViews.Add(av);

                log.DebugFormat("Sending message '{0}' with alternate view (not as attachment), contentType: {1}",
                                mailMessage.Subject, alternateType);
            }
        }

        /// <summary>
        /// Returns null when the file has no data. Each call creates a new stream, so every message
        /// owns and disposes its own.
        /// </summary>
        private Attachment GetAttachment(Guid id)
        {
            AttachmentData ad = GetAttachmentData(id);

            if (ad.data != null)
            {
                MemoryStream attachmentData = new MemoryStream(ad.data);
                return new Attachment(attachmentData, ad.filename, ad.mimeType);
            }
            return null;
        }

        /// <summary>
        /// Rows that are missing or have no bytes are not cached, so they are queried again each
        /// time they are requested. In that case the default struct is returned with data null,
        /// which GetAttachment treats as no attachment.
        /// </summary>
        private AttachmentData GetAttachmentData(Guid id)
        {
            if (!_attachments.ContainsKey(id))
            {
                DataSet attachment = null;
                try
                {
                    DataRow attachmentRow = BOFiles.SelectFile(id);
                    if (attachmentRow != null)
                    {
                        string filename = attachmentRow["filename"].ToString();
                        string mimeType = attachmentRow["mimeType"].ToString();
                        byte[] data = attachmentRow["filedata"] as byte[];

                        if (data != null)
                            _attachments[id] = new AttachmentData(filename, mimeType, data);
                        else
                            log.WarnFormat("Found attachment without data: {0}, {1}, {2}", id, filename, mimeType);
                    }
                }
                finally
                {
                    if (attachment != null)
                        attachment.Dispose();
                }
            }
            return _attachments.ContainsKey(id) ? _attachments[id] : new AttachmentData();
        }

        /// <summary>
        /// Nothing is held at instance level; messages and clients are disposed per mail inside
        /// SendOne.
        /// </summary>
        public void Dispose() { }


        #region IVeldabexJob Members

        /// <summary>
        /// Thresholds required by IVeldabexJob; this class only stores them.
        /// </summary>
        public int WarnTimeSpan
        {
            get { return _warnTimeSpan; }
            set { _warnTimeSpan = value; }
        }

        public int ErrorTimeSpan
        {
            get { return _errorTimeSpan; }
            set { _errorTimeSpan = value; }
        }
        #endregion

        /// <summary>
        /// A default instance, with data null, stands for "no attachment available".
        /// </summary>
        private struct AttachmentData
        {
            public byte[] data;
            public string filename;
            public string mimeType;

            public AttachmentData(string filename, string mimeType, byte[] data)
            {
                this.filename = filename;
                this.mimeType = mimeType;
                this.data = data;
            }
        }
    }
}
