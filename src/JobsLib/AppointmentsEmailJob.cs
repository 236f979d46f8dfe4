/*
 * Sends appointment reminder emails in one batch, with one message per distinct user listing all
 * of that user's pending appointments. Run calls Initialize, which loads the pending rows into
 * _dtAppointments once and queues each user id in _userIds. Run then calls SendOne repeatedly:
 * each call takes the first queued user, selects that user's rows, renders and sends the mail
 * through SendMail, and in a finally block calls RemoveUserId, which updates the user's mail date
 * in the database and dequeues the id. The loop ends when the queue is empty, when the stop event
 * is signalled, or when any exception is rethrown, which ends the whole run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Mail;
using System.Text;
using log4net;
using System.Reflection;
using System.Threading;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using System.Diagnostics;

using Veldabex.DataAccess;
using Veldabex.BizObjects;
using Veldabex.Core;
using Veldabex.BizObjects.Logic;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.BizObjects.Tas.Logic;
using Veldabex.Core.Interfaces;
using Veldabex.Core.DTO;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail.Senders;
using Veldabex.Web.UI;

namespace Veldabex.Jobs.JobsLib
{
    public class AppointmentsEmailJob : IVeldabexJob, IDisposable
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private int _warnTimeSpan;
        private int _errorTimeSpan;
        private int _processId;

        /// <summary>
        /// Null until Initialize gets a data set with at least one table; it holds one row per
        /// appointment, with the user's columns repeated on each row.
        /// </summary>
        private DataTable _dtAppointments;
        /// <summary>
        /// Work queue of distinct user ids in the order they are first seen; SendOne always takes
        /// index 0, and RemoveUserId removes entries.
        /// </summary>
        private List<int> _userIds = new List<int>();
        private Dictionary<string, string> _mandatorBaseUrl = new Dictionary<string, string>();

        #region IVeldabexJob Members

        public void Run(string parameters, int processId, ManualResetEvent stopJob)
        {
            StopWatch stopWatch = new StopWatch();
            log.InfoFormat("Start sending appointment reminders at: {0}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            string connectionString = Database.SqlConnString;

            try
            {
                Initialize(processId, connectionString);

                // SendOne runs first, so an empty queue ends the loop without waiting. After each
                // send, WaitOne pauses up to one second and returns true if stop is signalled,
                // which ends the loop. Example: with three queued users there are three sends,
                // each followed by a wait, and the fourth SendOne returns false.
                while (SendOne() && !stopJob.WaitOne(1000, false)) { }

                log.InfoFormat("Finished sending appointment reminders at: {0}, after: {1}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), stopWatch.EndTick(""));
            }
            catch (Exception e)
            {
                // A failure for one user reaches here through SendOne's rethrow, so the users
                // still queued get no mail in this run.
                log.Error("Caught exception while executing job - job terminated", e);
            }
        }

        /// <summary>
        /// Must run before SendOne. If the query returns no data set or no table, the queue stays
        /// empty and SendOne returns false at once.
        /// </summary>
        public void Initialize(int processId, string connectionString)
        {
            _processId = processId;
            FillAppointmentsTable();
        }

        private void FillAppointmentsTable()
        {
            try
            {
                DataSet ds = BOAppointments.Instance.GetAppointmentsMailMessages();
                if (ds != null && ds.Tables.Count > 0)
                {
                    _dtAppointments = ds.Tables[0];
                    foreach (DataRow dr in _dtAppointments.Rows)
                    {
                        // The UserId value is parsed from its string form, so a null column
                        // becomes an empty string and throws FormatException, which is logged and
                        // rethrown. Duplicate ids collapse: rows for users 5, 7, 5 give the queue
                        // [5, 7].
                        AddUserId(int.Parse(dr["UserId"].ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message + " " + ex.StackTrace);
                throw ex;
            }
        }

        public bool SendOne()
        {
            // Returns false only when the queue is empty. Otherwise it returns true, or it throws.
            if (_userIds.Count <= 0)
            {
                return false;
            }

            int userId = _userIds[0];
            try
            {
                // The Select method can create row array
                DataRow[] drColl = _dtAppointments.Select("UserId = " + userId.ToString() + "");

                if (drColl != null && drColl.Length > 0)
                {
                    SendMail(drColl, userId);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message + " " + ex.StackTrace);
                throw ex;
            }
            finally
            {
                // Dequeues the user and records the mail date even when sending throws, so the
                // same id is never picked again by the loop.
                RemoveUserId(userId);
            }

            return true;
        }

        /// <summary>
        /// Takes the user-level values (mandator, language, address, names) from the first row
        /// only, and the appointment values from every row.
        /// </summary>
        private void SendMail(DataRow[] drColl, int userId)
        {
            try
            {
                if (drColl == null || drColl.Length < 1)
                {
                    return;
                }

                Guid mandatorId = new Guid(drColl[0]["MandatorId"].ToString());
                int LanguageId = int.Parse(drColl[0]["LanguageId"].ToString());
                Mandator mandator = null;
                try
                {
                    mandator = BOMandator.GetMandator(mandatorId);
                }
                catch (TypeInitializationException tiEx)
                {
                    // Rethrows the inner failure of the mandator lookup's type initialization as
                    // an ApplicationException carrying the inner message.
                    throw new ApplicationException(tiEx.InnerException.Message);
                }

                // Mail Text/Subject - Parameters
                string baseKey = "Learner.Kommunikation.Termine.AppointmentsReminder";

                string mailAdresse = drColl[0]["RecipientMail"].ToString();

                // correct email?
                MailAddress mail = new MailAddress(mailAdresse);

                DateTime now = Database.GetDatabaseTime();

                // Get mail template keyval and construct subject and body.
                string searchKey = baseKey;
                MailTemplate mailTemplate = BOMailTemplates.GetMailTemplateOUVariantForUser
                    (userId, baseKey);
                // With no organisational-unit variant, this logs the problem and keeps baseKey as
                // the search key. A variant with a different code key is searched instead, while
                // baseKey is still passed as the parent key.
                if (mailTemplate == null)
                {
                    log.ErrorFormat("For affected user ID '{0}' and base mail template '{1}' failed when trying retrieve an OU variant template.  This will fall back to the base template but the handling for this template needs to be updated.  See bug 33376.",
                        userId, baseKey);
                }
                else if (!mailTemplate.CodeKey.Equals(baseKey))
                {
                    searchKey = mailTemplate.CodeKey;
                }
                Tuple<string, string, string> retvals = RefactoredVeldabexMailMessage
                    .GetSubjectBodyAndParentKeyTemplate(mandator, LanguageId, searchKey, baseKey);
                string Subject = retvals.Item1;
                string Body = retvals.Item2;

                // The subject gets the first row's start date only, even when the user has several
                // appointments.
                Subject = Subject.Replace("{AppointmentStart}", DateRangeFormatter.FormatDateRange(
                    CommonHelper.GetDate(drColl[0]["AppointmentStartDate"]), null, new Localization(LanguageId, mandator.ResourceString).ShortDateTimeFormat));

                // Names are HTML-encoded because the body is inserted as HTML.
                Body = Body.Replace("{lastname}", WebUtility.HtmlEncode(drColl[0]["UserLastName"].ToString()));
                Body = Body.Replace("{firstname}", WebUtility.HtmlEncode(drColl[0]["UserFirstName"].ToString()));

                // Repeater Part: ----------------------------------------------------------------------------
                int pos1 = Body.IndexOf("--REPEATER_SECTION_DONTDELETE--");
                int pos2 = pos1 + "--REPEATER_SECTION_DONTDELETE--".Length;
                StringBuilder sb = new StringBuilder();
                string sContainerBody = Body;
                string baseVeldabexUrl = mandator.BaseVeldabexUrl;
                string baseExternalUrl = mandator.BaseExternalUrl;
                string helios_urlappointmentSuffix = "/Desktop.aspx?room=Appointments";

                if (pos1 > 0)
                {
                    Body = Body.Remove(pos1);
                    // Everything after the marker, up to the end of the body, is the
                    // per-appointment template.
                    string sett = sContainerBody.Substring(pos2, sContainerBody.Length - pos2);
                    string sBody = string.Empty;

                    foreach (DataRow dr in drColl)
                    {
                        // Internal and external links share the same query string (type,
                        // appointment guid, mandator id) and differ only in the base URL.
                        string AppointmentTeilnehmerUrl = baseVeldabexUrl + helios_urlappointmentSuffix
                            + "&type=" + dr["AppointmentType"].ToString()
                            + "&appt=" + dr["AppointmentGuid"].ToString()
                            + "&mandator_id=" + mandator.Id;
                        string urlLearnerExternal = baseExternalUrl + helios_urlappointmentSuffix
                            + "&type=" + dr["AppointmentType"].ToString()
                            + "&appt=" + dr["AppointmentGuid"].ToString()
                            + "&mandator_id=" + mandator.Id;

                        // The anchor text is the encoded title. The URL itself is inserted without
                        // encoding.
                        System.Text.StringBuilder sbHref = new System.Text.StringBuilder("<a href=\"");
                        sbHref.Append(AppointmentTeilnehmerUrl);
                        sbHref.Append("\">");
                        sbHref.Append(WebUtility.HtmlEncode(dr["AppointmentTitle"].ToString()));
                        sbHref.Append("</a>");

                        System.Text.StringBuilder sbLearnerHref = new System.Text.StringBuilder("<a href=\"");
                        sbLearnerHref.Append(urlLearnerExternal);
                        sbLearnerHref.Append("\">");
                        sbLearnerHref.Append(WebUtility.HtmlEncode(dr["AppointmentTitle"].ToString()));
                        sbLearnerHref.Append("</a>");

                        sBody = sett.Replace("{AppointmentTitle}", WebUtility.HtmlEncode(dr["AppointmentTitle"].ToString()));
                        sBody = sBody.Replace("{AppointmentStart}", DateRangeFormatter.FormatDateRange( 
                            CommonHelper.GetDate(dr["AppointmentStartDate"]), null, new Localization(LanguageId, mandator.ResourceString).ShortDateTimeFormat));
                        // An appointment without an end date leaves an empty string for
                        // {AppointmentEnd}.
                        sBody = sBody.Replace("{AppointmentEnd}", dr["AppointmentEndDate"] != DBNull.Value ? DateRangeFormatter.FormatDateRange(
                            CommonHelper.GetDate(dr["AppointmentEndDate"]), null, new Localization(LanguageId, mandator.ResourceString).ShortDateTimeFormat) : "");
                        // The description is stripped of HTML tags instead of being encoded.
                        sBody = sBody.Replace("{AppointmentDescription}", HtmlStringTools.StripHTML(dr["AppointmentDescription"].ToString(), HtmlStringTools.EStripType.BreakTags_BeforeClosing));
                        sBody = sBody.Replace("{AppointmentLocation}", WebUtility.HtmlEncode(dr["AppointmentLocation"].ToString()));
                        sBody = sBody.Replace("{AppointmentUrl}", dr["AppointmentUrl"] == DBNull.Value ? "" : WebUtility.HtmlEncode(dr["AppointmentUrl"].ToString()));
                        sBody = sBody.Replace("{AppointmentStarterURL}", sbHref.ToString());
                        sBody = sBody.Replace("{AppointmentStarterURLExternal}", sbLearnerHref.ToString());
                        // Two newlines separate the rendered appointments.
                        sBody = sBody + Environment.NewLine + Environment.NewLine;

                        sb.Append(sBody);
                    }

                    Body = Body + sb.ToString();
                }
                else
                {
                    // kein Repeater Bereich als Platzhalter vorhanden!
                    Body = string.Empty;

                    // With no marker, the whole body is one template filled from the first row
                    // only, so any further appointments of this user are not listed.
                    string sett = sContainerBody.Replace("{AppointmentTitle}", WebUtility.HtmlEncode(drColl[0]["AppointmentTitle"].ToString()));
                    // In this branch {AppointmentStart} becomes the date followed by two spaces
                    // and the plain internal link.
                    sett = sett.Replace("{AppointmentStart}", DateRangeFormatter.FormatDateRange(
                            CommonHelper.GetDate(drColl[0]["AppointmentStartDate"]), null, new Localization(LanguageId, mandator.ResourceString).ShortDateTimeFormat) + "  " + baseVeldabexUrl + helios_urlappointmentSuffix
                            + "&type=" + drColl[0]["AppointmentType"].ToString()
                            + "&appt=" + drColl[0]["AppointmentGuid"].ToString()
                            + "&mandator_id=" + mandator.Id);
                    sett = sett.Replace("{AppointmentEnd}", drColl[0]["AppointmentEndDate"] != DBNull.Value ? DateRangeFormatter.FormatDateRange(
                            CommonHelper.GetDate(drColl[0]["AppointmentEndDate"]), null, new Localization(LanguageId, mandator.ResourceString).ShortDateTimeFormat) : "");
                    sett = sett.Replace("{AppointmentDescription}", HtmlStringTools.StripHTML(drColl[0]["AppointmentDescription"].ToString(), HtmlStringTools.EStripType.BreakTags_BeforeClosing));
                    sett = sett.Replace("{AppointmentLocation}", WebUtility.HtmlEncode(drColl[0]["AppointmentLocation"].ToString()));
                    sett = sett.Replace("{AppointmentUrl}", drColl[0]["AppointmentUrl"] == DBNull.Value ? "" : WebUtility.HtmlEncode(drColl[0]["AppointmentUrl"].ToString()));
                    // Here the placeholder gets a bare URL rather than an anchor, and
                    // {AppointmentStarterURLExternal} is left unreplaced.
                    sett = sett.Replace("{AppointmentStarterURL}", baseVeldabexUrl + helios_urlappointmentSuffix
                            + "&type=" + drColl[0]["AppointmentType"].ToString()
                            + "&appt=" + drColl[0]["AppointmentGuid"].ToString()
                            + "&mandator_id=" + mandator.Id);

                    sett = sett + Environment.NewLine + Environment.NewLine;
                    sb.Append(sett);
                    Body = Body + sb.ToString();
                }
                // -------------------------------------------------------------------------------------------

                // Message Sender
                string baseTemplateKey = "Learner.Kommunikation.Termine.AppointmentsReminder";
                string lastName = drColl[0]["UserLastName"].ToString();
                string firstName = drColl[0]["UserFirstName"].ToString();
                UserBasicDetails affectedUser = new UserBasicDetails { FirstName = firstName, LastName = lastName };

                string echoTemplate = string.Empty;
                DateTime? assignedOn = null;
                DateTime? deadline = null;
                string url = string.Empty;
                string seminarUrl = string.Empty;
                string courseUrl = string.Empty;
                string referenceNumber = string.Empty;
                // The context carries only the mandator, the recipient's name and the database
                // time; the remaining values are empty or null.
                AppointmentsReminderContext mailContext = new AppointmentsReminderContext(echoTemplate,
                    assignedOn, deadline, url, seminarUrl, courseUrl, referenceNumber, mandator.Id, affectedUser, now);
                AppointmentsReminderMailFactory mailFactory = new AppointmentsReminderMailFactory();

                MessagePlaceholderCombiner<IAppointmentsReminderContext> messageCombiner
                    = new MessagePlaceholderCombiner<IAppointmentsReminderContext>(mailContext, mailFactory, new ActionExecutingUser());
                    
                // The subject and body are already rendered; the sender gets them together with
                // the context and combiner for any remaining placeholders, and sends them to
                // mailAdresse.
                CustomSubjectBodyMailSender veldabexMail = new CustomSubjectBodyMailSender(baseTemplateKey, mailContext, messageCombiner, Subject, Body, mailAdresse, null, null);
                MailRecipient recipient = new MailRecipient { UserId = userId, LanguageId = LanguageId };
                veldabexMail.SendEmail(recipient);
            }
            catch (Exception ex)
            {
                // Marks and dequeues the user before rethrowing, so the user's mail date is
                // updated even though no mail was sent.
                RemoveUserId(int.Parse(drColl[0]["UserId"].ToString()));
                log.Error(ex.Message + " " + ex.StackTrace);
                throw ex;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Sets _userIds to null, so the instance cannot be initialized or run again after
        /// disposal.
        /// </summary>
        public void Dispose()
        {
            if (_dtAppointments != null)
            {
                _dtAppointments.Clear();
                _dtAppointments = null;
            }

            _userIds.Clear();
            _userIds = null;
        }

        #endregion

        #region private methods

        private void AddUserId(int UserId)
        {
            // Keeps the queue free of duplicates; Contains is a linear scan of the list.
            if (!_userIds.Contains(UserId))
            {
                _userIds.Add(UserId);
            }
        }

        private void RemoveUserId(int UserId)
        {
            try
            {
                // The database update comes first. If it throws, the id stays queued and the
                // exception propagates to the caller.
                BOAppointments.UpdateUsersMailDate(UserId);
                _userIds.Remove(UserId);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message + " " + ex.StackTrace);
                throw ex;
            }
        }

        #endregion

        #region Properties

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
    }
}
