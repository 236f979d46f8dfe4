/*
 * Sends rating mails for items that users can now rate, one row at a time. Run loads all ready
 * rows through FillRatingsTable, which passes both mail codekeys to the query. It then calls
 * SendOne, which sends the row at the rowNumber cursor and advances it, with a wait of up to one
 * second on the stop event between rows. Each row's isInitialNotification flag chooses between the
 * initial-notification template and the reminder template. An exception from any row is logged,
 * rethrown and ends the whole run, leaving later rows unsent.
 */
using System;
using System.Data;
using System.Reflection;
using System.Threading;

using log4net;
using WELRODOR.Utils;
using WELRODOR.Utils.Extensions;
using Veldabex.BizObjects;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;

namespace Veldabex.Jobs.JobsLib
{
    public class RatingNotificationEmailJob : IVeldabexJob
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private int _processId;
        /// <summary>
        /// Both codekeys are passed to the query that selects ready rows and also name the template
        /// that SendMail chooses per row.
        /// </summary>
        string initialNotificationMailCodekey = "Learner.Curriculum.Main.User.Command.COMPLETE";
        string reminderMailCodekey = "Jobs.ProcessRatingNotifications.NotifyUser";
        private DataTable dataTable;
        /// <summary>
        /// Index of the next row to send; starts at 0, and only SendOne advances it.
        /// </summary>
        private int rowNumber;

        private int _warnTimeSpan = 0;
        private int _errorTimeSpan = 0;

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

        public void Dispose()
        {
            if (dataTable != null)
            {
                dataTable.Clear();
                dataTable = null;
            }
        }

        public void Run(string parameters, int processId, ManualResetEvent stopJob)
        {
            StopWatch stopWatch = new StopWatch();
            log.InfoFormat("Start sending rating reminders at: {0}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            string connectionString = Database.SqlConnString;
            try
            {
                Initialize(processId, connectionString);
                while (SendOne() && !stopJob.WaitOne(1000))
                {
                }

                log.InfoFormat("Finished sending rating reminders at: {0}, after: {1}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), stopWatch.EndTick(""));
            }
            catch (Exception exc)
            {
                log.Error("Caught exception while executing job - job terminated", exc);
            }
        }

        private bool SendOne()
        {
            // The cursor equals the row count once every row has been tried, which includes an
            // empty table on the first call.
            if (rowNumber == dataTable.Rows.Count)
            {
                return false;
            }

            try
            {
                SendMail(dataTable.Rows[rowNumber]);
            }
            catch (Exception e)
            {
                log.Error(e.Message + " " + e.StackTrace);
                // Rethrowing ends Run's loop: the catch there logs the error, and the remaining
                // rows are not sent in this run. The finally block still advances the cursor.
                throw e;
            }
            finally
            {
                rowNumber++;
            }
            return true;
        }

        private void SendMail(DataRow dataRow)
        {

            Guid mandatorId = CommonHelper.GetGuid(dataRow["mandator_id"]);
            Mandator mandator = null;
            try
            {
                mandator = BOMandator.GetMandator(mandatorId);
            }
            catch (TypeInitializationException typeInitializationException)
            {
                // Turns a failed static initialisation into an ApplicationException with the inner
                // message, which then ends the run through SendOne.
                throw new ApplicationException(typeInitializationException.InnerException.Message);
            }

            int userId = CommonHelper.GetInt(dataRow["user_id"], 0);
            int gender = CommonHelper.GetInt(dataRow["gender"], 0);
            Guid itemId = CommonHelper.GetGuid(dataRow["item_id"]);
            string title = dataRow["itemTitle"].ToString();

            // The mail language is the mandator's default, not a per-user language. Gender is cast
            // from the row's integer, with 0 as GetInt's fallback.
            AffectedUser affectedUser = new AffectedUser(userId: userId, logon: dataRow["login"].ToString(), lastname: dataRow["lastname"].ToString(), firstname: dataRow["firstname"].ToString(), languageId: mandator.DefaultLanguageId, email: dataRow["email"].ToString(), mandatorId: mandator.Id, gender: (Core.Enums.Gender)gender);
            
            Core.DTO.UserBasicDetails basicDetails = new Core.DTO.UserBasicDetails
            {
                UserId = userId,
                BusinessEmail = dataRow["email"].ToString(),
                FirstName = dataRow["firstname"].ToString(),
                Gender = (Core.Enums.Gender)gender,
                LanguageId = mandator.DefaultLanguageId,
                LastName = dataRow["lastname"].ToString(),
                Logon = dataRow["login"].ToString()
            };

            var userRatingContext = new UserRatingContext(GetRatingLink(mandator: mandator, itemId: itemId, title: title)
                                                        , title
                                                        , mandator.Id
                                                        , itemId
                                                        , basicDetails
                                                        , itemId);

            var mailRecipient = new MailRecipient { UserId = affectedUser.UserId, LanguageId = affectedUser.LanguageId };

            var placeholderCombiner = new MessagePlaceholderCombiner<IUserRatingContext>(context: userRatingContext, new UserRatingMailFactory(useGlobalUserRatingKey: true), new ActionExecutingUser());

            // Field<bool> needs a non-null isInitialNotification value. A DBNull there throws
            // InvalidCastException, which SendOne rethrows.
            var mailSender = new CoordinatedMailSender(key: dataRow.Field<bool>("isInitialNotification") 
                                                                ? initialNotificationMailCodekey 
                                                                : reminderMailCodekey,
                                                       context: userRatingContext,
                                                       placeholderCombiner: placeholderCombiner);
            mailSender.SendEmail(mailRecipient, recipientUserId: affectedUser.UserId);
        }

        /// <summary>
        /// Builds an HTML anchor whose text is the item title. The link base is joined to the
        /// Desktop.aspx path after EnsureEndsWith("/"), and the item id becomes the item_id query
        /// value.
        /// </summary>
        private static string GetRatingLink(Mandator mandator, Guid itemId, string title)
        {
            return string.Format("<a href=\"{0}Desktop.aspx?room=Ratings&subroom=UserItemRatings&forward=1&Menu=28&it=1&mode=new&item_id={1}\">{2}</a>",
                                 BOLinks.GetLinkBaseUrl(mandator).EnsureEndsWith("/"),
                                 itemId,
                                 title);
        }

        /// <summary>
        /// Stores the process id and loads the rows that SendOne walks. SendOne reads dataTable
        /// directly, so this must run first.
        /// </summary>
        private void Initialize(int processId, string connectionString)
        {
            _processId = processId;
            FillRatingsTable();
        }

        private void FillRatingsTable()
        {
            try
            {
                // A failed load is logged and rethrown, so Run's catch ends the job before any
                // mail is sent.
                dataTable = BORating.GetUsersItemsReadyForRating(initialNotificationMailCodekey, reminderMailCodekey);
            }
            catch (Exception e)
            {
                log.Error(e.Message + " " + e.StackTrace);
                throw e;
            }

        }
    }
}
