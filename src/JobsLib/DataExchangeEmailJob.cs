/*
 * Sends each daily data-exchange subscriber one digest mail of entries created or modified since
 * this job type's last recorded run. Run reads the last-run time, Initialize builds a
 * duplicate-free list of subscriber ids, and then SendOne is called repeatedly. Each call takes
 * the first id, fetches that user's entries, lets SendMail render one block per entry and send the
 * mail, and removes the id. The loop ends once the list is empty or the stop event is set, with a
 * wait of up to one second between users.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text;
using System.Threading;

using log4net;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using WELRODOR.Utils.Extensions;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;

namespace Veldabex.Jobs.JobsLib
{
    public class DataExchangeEmailJob : IVeldabexJob
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private int _warnTimeSpan = 0;
        private int _errorTimeSpan = 0;
        /// <summary>
        /// Cut-off for the entry query in SendOne; holds DateTime.MinValue until InitJobMembers
        /// replaces it with the recorded last run.
        /// </summary>
        private DateTime _lastRun = DateTime.MinValue;
        /// <summary>
        /// Pending subscriber ids. Null until Initialize, drained from the front by SendOne, and
        /// set to null again by Dispose.
        /// </summary>
        private List<int> _userIds;

        // runtime vars
        private string _connectionString;
        private int _processId;

        #region IVeldabexJob Members

        public void Run(string parameters, int processId, ManualResetEvent stopJob)
        {
            StopWatch stopWatch = new StopWatch();

            log.InfoFormat("Start processing dataexchange reminders at: {0}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));

            string connectionString = Database.SqlConnString;
            try
            {
                // Order matters here: _lastRun must be loaded before any entries are queried, and
                // the id list must exist before SendOne reads it. In the loop below SendOne runs
                // before the stop check, so the current user is handled before a stop request is
                // noticed.
                InitJobMembers(processId, connectionString);
                Initialize();

                // Start sending Mails until all mails are sent and no request for Job termination is set
                while (SendOne() && !stopJob.WaitOne(1000))
                {
                }

                log.InfoFormat("Finished processing dataexchange reminders at: {0}, after: {1}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), stopWatch.EndTick(""));
            }
            catch (Exception exc)
            {
                log.Error("Caught exception while executing job - job terminated", exc);
            }
        }

        private void InitJobMembers(int processId, string connectionString)
        {
            _processId = processId;
            _connectionString = connectionString;

			// The last run is looked up by this class's full type name, so moving or renaming the
			// class changes which run history is read.
			_lastRun = BOJobs.GetLastJobRun(GetType().FullName);
        }

        public void Initialize()
        {
            // Instantiate new user array
            _userIds = new List<int>();

            // Get Subscribers
            DataSet ds = BODataExchangeAreas.GetDataExchangeDailySubscribers();

            // An absent DataSet, a missing table or zero rows all leave the list empty, which
            // makes the first SendOne return false.
            if ((ds != null) && (ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    int intUserCn = Convert.ToInt32(row["intUserCn"]);
                    // A user listed in several subscriber rows is kept once, so SendOne handles
                    // that user only once per run.
                    if (!_userIds.Contains(intUserCn))
                    {
                        // Add User

                        _userIds.Add(intUserCn);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when the list is already empty. Otherwise it returns Remove's result
        /// for the id read from index 0, which is true, so Run keeps calling until the list runs
        /// out.
        /// </summary>
        public bool SendOne()
        {
            // Set return to false if we are finished
            bool retValue = true;

            if (_userIds.Count == 0)
            {
                return false;
            }

            // Get a user to whom we are going to send the report
            int iUserId = _userIds[0];
            // Any failure for this user, such as a bad row, a template without entry markers or a
            // send error, is logged below and the user is skipped.
            try
            {
                // Check if user wants Emails
                System.Data.DataRow dr = BOUser.Select(iUserId);
                if (!dr.IsNull("email"))
                {
                    // Entries are limited to the user's mandator and to changes after _lastRun. A
                    // user with no such entries gets no mail but is still removed below.
                    DataSet ds = BODataExchangeAreas.GetDataExchangeDailyNotificationEntryBulk(iUserId, (Guid) dr["mandator_id"], this._lastRun);

                    if ((ds != null) && (ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                    {
                        // Send Mail
                        SendMail(dr, ds.Tables[0].Rows);
                    }
                }
            }
            catch (Exception exc)
            {
                log.Error(string.Format("Caught exception while sending the dataexchange reminder to user {0}", iUserId), exc);
            }
            finally
            {
                // Remove user from array in all cases
                retValue = _userIds.Remove(iUserId);
            }

            return retValue;
        }

        public void SendMail(DataRow currentUser, DataRowCollection entries)
        {
            // 1. Load Mandator and template
            Mandator mandator = null;
            try
            {
                mandator = BOMandator.GetMandator(new Guid(currentUser["mandator_id"].ToString()));
            }
            catch (TypeInitializationException typeInitializationException)
            {
                // Turns a failed static initialisation into an ApplicationException carrying the
                // inner message, which SendOne's catch logs for this user.
                throw new ApplicationException(typeInitializationException.InnerException.Message);
            }

            int languageId = Convert.ToInt32(currentUser["Language_ID"]);
            int userId = Convert.ToInt32(currentUser["intUserCn"]);

            string templateCodekey = "LearnerDesktop.DataExchangeDailyNotification";

            var subjectTemplate = RefactoredVeldabexMailMessage.GetSubjectBodyAndParentKeyTemplate(mandator, languageId, templateCodekey, templateCodekey);

            // Only the second item of the returned template tuple is used here, and only to cut
            // out the entry section.
            string template = subjectTemplate.Item2;

            // Substring runs from the start marker up to, but not including, the end marker. For
            // example, 'A[START_ENTRY]<li>{postingTitle}</li>[END_ENTRY]B' yields
            // '[START_ENTRY]<li>{postingTitle}</li>', and the next line strips the start marker.
            // If either marker is missing, IndexOf gives -1 and Substring throws.
            string entryTemplate = template.Substring(template.IndexOf("[START_ENTRY]"), template.IndexOf("[END_ENTRY]") - template.IndexOf("[START_ENTRY]"));
            entryTemplate = entryTemplate.Replace("[START_ENTRY]", "");

            // 2. Go through entries and replace part
            StringBuilder builderNew = new StringBuilder();
            StringBuilder builderChanged = new StringBuilder();

            // Mandator base url
            string baseUrl = mandator.BaseVeldabexUrl;

            foreach (DataRow entry in entries)
            {
                string entryPart = entryTemplate;

                // '{postingLink}' cannot match inside '{postingLinkExternal}' because its closing
                // brace must follow 'Link', so the order of these two replacements does not
                // matter.
                entryPart = entryPart.Replace("{postingLink}", BODataExchangeAreas.BuildEntryLink(new Guid(entry["fileId"].ToString()), new Guid(entry["area_id"].ToString()), new Guid(entry["mandator_id"].ToString()), baseUrl, entry["name"].ToString()));
                entryPart = entryPart.Replace("{postingLinkExternal}", BODataExchangeAreas.BuildEntryLinkExternal(new Guid(entry["fileId"].ToString()), new Guid(entry["area_id"].ToString()), new Guid(entry["mandator_id"].ToString()), mandator.BaseExternalUrl, entry["name"].ToString()));

                entryPart = entryPart.Replace("{areaTitle}", BODataExchangeAreas.BuildAreaLink(new Guid(entry["area_id"].ToString()), mandator.Id, baseUrl, entry["area"].ToString()));
                entryPart = entryPart.Replace("{areaLinkExternal}", BODataExchangeAreas.BuildAreaLink(new Guid(entry["area_id"].ToString()), mandator.Id, mandator.BaseExternalUrl, entry["area"].ToString()));

                entryPart = entryPart.Replace("{postingTitle}", entry["name"].ToString());
                entryPart = entryPart.Replace("{postingLink}", "");

                // Get entry type to make correct assignments
                if (entry["reason"].ToString().Equals("created"))
                {
                    entryPart = entryPart.Replace("{timestamp}", DateRangeFormatter.FormatDateRange(entry, "created"));
                    entryPart = entryPart.Replace("{user}", entry["createdBy"].ToString());

                    builderNew.AppendLine(entryPart);
                }
                else
                {
                    entryPart = entryPart.Replace("{timestamp}", DateRangeFormatter.FormatDateRange(entry, "modified"));
                    entryPart = entryPart.Replace("{user}", entry["modifiedBy"].ToString());

                    builderChanged.AppendLine(entryPart);
                }
            }

            var affectedUser = new AffectedUser(userId: Convert.ToInt32(currentUser["intUserCn"]), logon: string.Empty, lastname: currentUser["Nachname"].ToString(), firstname: currentUser["Vorname"].ToString(), languageId: Convert.ToInt32(currentUser["Language_ID"]), email: currentUser["email"].ToString());
            var executingUser = new ExecutingUser(Convert.ToInt32(currentUser["intUserCn"]), currentUser["descUserCn"].ToString(), currentUser["Nachname"].ToString(), currentUser["Vorname"].ToString(), Convert.ToInt32(currentUser["Language_ID"]), string.Empty, CommonHelper.GetGuid(currentUser["mandator_id"]));
            // The stamp carries the formatted database time, not the local clock, plus the
            // rendered new and changed lists.
            var entryStamp = new EntryStamp(DateRangeFormatter.FormatDateRange(Database.GetDatabaseTime()), builderNew.ToString(), builderChanged.ToString(), builderChanged.ToString());
            var dataExchangeContext = new DataExchangeContext(areaLink: new AreaLink(), postingLink: new PostingLink(), affectedUser: affectedUser, executingUser: executingUser, entryStamp: entryStamp, mandatorId: CommonHelper.GetGuid(currentUser["mandator_id"]));

            var mailRecipient = new MailRecipient
            {
                UserId = affectedUser.UserId,
                FirstName = affectedUser.Firstname,
                LastName = affectedUser.Lastname,
                Email = affectedUser.Email,
                LanguageId = affectedUser.LanguageId,
            };
            var dataExchangeMailFactory = new DataExchangeMailFactory();
            // The sender is chosen by the same codekey the entry section was read from, so the
            // template and the sender stay matched.
            var mailSender = dataExchangeMailFactory.GetMailSender("LearnerDesktop.DataExchangeDailyNotification", dataExchangeContext: dataExchangeContext);
            mailSender.SendEmail(mailRecipient);
        }

        public void Dispose()
        {
            if (_userIds != null)
            {
                _userIds.Clear();
                _userIds = null;
            }
        }

        public List<int> UserIds
        {
            get 
            {
                return _userIds;
            }
        }

        public int WarnTimeSpan
        {
            get
            {
                return _warnTimeSpan;
            }
            set
            {
                _warnTimeSpan = value;
            }
        }
        public int ErrorTimeSpan
        {
            get
            {
                return _errorTimeSpan;
            }
            set
            {
                _errorTimeSpan = value;
            }
        }
        #endregion
    }
}
