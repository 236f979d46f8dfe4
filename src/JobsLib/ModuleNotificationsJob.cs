/*
 * Sends module learning-status and module-availability notification mails to users, one mandator
 * at a time. Run reads the mandator table and, for each mandator id, handles status notifications
 * first and availability notifications second. Each handler loads the mandator and queries the
 * user and module rows due for that kind of notice. It then passes every row to a per-row method,
 * which builds a ModuleNotificationContext, a recipient and a placeholder combiner and sends
 * through CoordinatedMailSender. A row is marked handled only after its send returns without
 * throwing, and only when its user id is positive.
 */
using log4net;
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using Veldabex.BizObjects;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.Core.Enums;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using Utilities = WELRODOR.Utils.CommonHelper;
using Veldabex.Jobs.Services;

namespace Veldabex.Jobs.JobsLib
{
    public class ModuleNotificationsJob : VeldabexJob
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected override void Run()
        {
            int totalCount = 0;
            DataTable mandatorTable = null;

            try
            {
                // totalCount is filled by this call but not read afterwards.
                mandatorTable = BOMandator.Select(BOMandator.SortOrder.None, false, 1, 10000, out totalCount);
            }
            catch (TypeInitializationException ex)
            {
                // A failing static initialiser surfaces as TypeInitializationException. It is
                // rethrown as an ApplicationException that carries only the inner exception's
                // message, so the inner stack trace is not passed on. Other exceptions propagate
                // unchanged.
                throw new ApplicationException(ex.InnerException.Message);
            }

            // No try block surrounds a mandator, so an exception from a mandator lookup or a query
            // ends the whole run; only mail sending is guarded per row. The id column is cast
            // directly to Guid, which throws for a DBNull value.
            foreach (DataRow mandatorRow in mandatorTable.Rows)
            {
                var mandatorId = (Guid)mandatorRow["id"];
                ProcessModuleStatusNotifications(mandatorId);
                ProcessModuleAvailabilityNotifications(mandatorId);
            }
        }

        /// <summary>
        /// Builds and sends one learning-status mail for a single user and module row, then marks
        /// the status notification for that user and module as handled.
        /// </summary>
        private void QueueParallelMailForStatusNotification(DataRow userRow, Mandator mandator)
        {
            var moduleId = Guid.Empty;
            var moduleTitle = string.Empty;

            // moduleId starts as Guid.Empty, so the id and title are taken from the row only when
            // its module_id is not empty. For a row whose module_id is Guid.Empty, the title stays
            // an empty string.
            if (Utilities.GetGuid(userRow["module_id"]) != moduleId)
            {
                moduleId = Utilities.GetGuid(userRow["module_id"]);
                moduleTitle = userRow["moduleTitle"].ToString();
            }

            var userId = Utilities.GetInt(userRow["user_id"], 0);
            var userLastName = userRow["lastname"].ToString();
            var userFirstName = userRow["firstname"].ToString();
            // The status text is built before the try block, so a failure in GetUserModuleStatus
            // is not caught here and propagates up to Run.
            var statusString = GetUserModuleStatus(mandator, moduleId, userId);
            // A missing or unreadable language id falls back to 1031.
            var userLanguageId = Utilities.GetInt(userRow["Language_ID"], 1031);

            try
            {
                var messageId = @"Module.CurrentLearningStatus.Notification";
                var affectedUser = new AffectedUser(userId, string.Empty, userLastName, userFirstName, userLanguageId, mandatorId: mandator.Id);
                var moduleNotificationContext = new ModuleNotificationContext(moduleTitle, statusString, string.Empty, string.Empty, moduleId, affectedUser, mandator.Id);
                var recipient = new MailRecipient()
                {
                    UserId = affectedUser.UserId,
                    FirstName = affectedUser.Firstname,
                    LastName = affectedUser.Lastname,
                    LanguageId = affectedUser.LanguageId
                };
                var placeholderCombiner = new MessagePlaceholderCombiner<IModuleNotificationContext>(moduleNotificationContext, new ModuleMailFactory(), new ActionExecutingUser());

                // The recipient's own user id is also passed as affectedExecutingUserId.
                new CoordinatedMailSender(messageId, moduleNotificationContext, placeholderCombiner).SendEmail(recipient, affectedExecutingUserId: affectedUser.UserId);

                // The handled mark is set only after SendEmail returns. If sending throws, control
                // jumps to the catch and the row stays unmarked. Rows whose user_id is 0 or
                // unreadable are never marked.
                if (userId > 0)
                    BOModules.UserNotificationHandled(userId, moduleId, UserNotificationType.Status);
            }
            catch (Exception ex)
            {
                // The failure is logged as a warning and swallowed, so the next row is still
                // processed.
                log.Warn($"Could not send message Module.CurrentLearningStatus.Notification for : {mandator.Name} {userLastName} ({userId})", ex);
            }
        }

        /// <summary>
        /// Sends one availability mail for a user and module row. It follows the same steps as the
        /// status mail, but it fills the context with formatted available-from and available-to
        /// texts instead of a status text and marks the Availability notification type.
        /// </summary>
        public void QueueParallelMailForModuleAvailability(DataRow userRow, Mandator mandator)
        {
            var moduleId = Guid.Empty;
            var moduleTitle = string.Empty;

            if (Utilities.GetGuid(userRow["module_id"]) != moduleId)
            {
                moduleId = Utilities.GetGuid(userRow["module_id"]);
                moduleTitle = userRow["moduleTitle"].ToString();
            }

            var userId = Utilities.GetInt(userRow["user_id"], 0);
            var userLastName = userRow["lastname"].ToString();
            var userFirstName = userRow["firstname"].ToString();
            var userLanguageId = Utilities.GetInt(userRow["Language_ID"], 1031);

            try
            {
                var messageId = @"Module.Availability.Notification";
                // The dates are read inside the try block, so a row with unreadable dates is
                // logged as a warning rather than stopping the mandator.
                var itemAvailableFrom = Utilities.GetDate(userRow["availableFrom"]);
                var itemAvailableTo = Utilities.GetDate(userRow["availableTo"]);

                string availableFromText;
                string availableToText;

                // A missing start date is shown as the mandator's resource text for an immediate
                // start, and a missing end date as the text for an unlimited end. Dates that are
                // present go through DateRangeFormatter.
                if (itemAvailableFrom.HasValue)
                    availableFromText = DateRangeFormatter.FormatDateRange(itemAvailableFrom);
                else
                    availableFromText = mandator.ResourceString("AdminTool.AdminMailTemplates.Immediately");

                if (itemAvailableTo.HasValue)
                    availableToText = DateRangeFormatter.FormatDateRange(itemAvailableTo);
                else
                    availableToText = mandator.ResourceString("AdminTool.AdminMailTemplates.Unlimited");

                var affectedUser = new AffectedUser(userId, string.Empty, userLastName, userFirstName, userLanguageId, mandatorId: mandator.Id);
                var moduleNotificationContext = new ModuleNotificationContext(moduleTitle, string.Empty, availableFromText, availableToText, moduleId, affectedUser, mandator.Id);
                var recipient = new MailRecipient()
                {
                    UserId = affectedUser.UserId,
                    FirstName = affectedUser.Firstname,
                    LastName = affectedUser.Lastname,
                    LanguageId = affectedUser.LanguageId
                };
                var placeholderCombiner = new MessagePlaceholderCombiner<IModuleNotificationContext>(moduleNotificationContext, new ModuleMailFactory(), new ActionExecutingUser());

                new CoordinatedMailSender(messageId, moduleNotificationContext, placeholderCombiner).SendEmail(recipient, affectedExecutingUserId: affectedUser.UserId);

                if (userId > 0)
                    BOModules.UserNotificationHandled(userId, moduleId, UserNotificationType.Availability);
            }
            catch (Exception ex)
            {
                log.Warn($"Could not send message Module.Availability.Notification for : {mandator.Name} {userLastName} ({userId})", ex);
            }
        }

        /// <summary>
        /// The mandator is loaded once per call and shared by every row sent for it.
        /// </summary>
        private void ProcessModuleStatusNotifications(Guid mandatorId)
        {
            var mandator = BOMandator.GetMandator(mandatorId);
            var usersAndModulesByStatusData = BOModules.GetModuleStatusNotificationsData(mandatorId);

            foreach (DataRow userRow in usersAndModulesByStatusData.Rows)
            {
                QueueParallelMailForStatusNotification(userRow, mandator);
            }
        }

        private void ProcessModuleAvailabilityNotifications(Guid mandatorId)
        {
            var mandator = BOMandator.GetMandator(mandatorId);

            // The item assignment update runs before the availability rows are queried, using a
            // log name derived from the mandator name.
            ModuleItemExpirationService.UpdateUserItemAssignment(log, MandatorNameService.CreateLogName(mandator.Name), mandatorId);

            var usersAndModulesByAvailabilityData = BOModules.GetModuleAvailabilityNotificationsData(mandatorId);

            foreach (DataRow userRow in usersAndModulesByAvailabilityData.Rows)
            {
                QueueParallelMailForModuleAvailability(userRow, mandator);
            }
        }

        /// <summary>
        /// Builds the multi-line status text for one user's items in one module, with one line per
        /// item row. Each line has the form "&lt;item type label&gt; &lt;title&gt;:
        /// &lt;status&gt;&lt;expired&gt;&lt;optional&gt;" and ends in Environment.NewLine. An empty
        /// item table gives an empty string.
        /// </summary>
        private static string GetUserModuleStatus(Mandator mandator, Guid moduleId, int userId)
        {
            var userTable = BOModules.Instance.GetModuleItems(mandator.Id, mandator.TrainingsMultiMandator, null, mandator.CombineModules, moduleId, userId);
            var statusString = string.Empty;

            foreach (DataRow row in userTable.Rows)
            {
                // A null or unreadable status is treated as notStarted.
                var rowStatus = (ProgressState)Utilities.GetInt(row["status"], (int)ProgressState.notStarted);

                var itemType = (ItemType)Convert.ToInt32(row["itemType"]);
                // The expired suffix is added when either override date column holds a value. The
                // optional suffix is added when isOptional is true, with null counting as false.
                var expiredString = row["overrideDate"] != DBNull.Value || row["voluntaryOverrideDate"] != DBNull.Value ? string.Format(" ({0})", mandator.ResourceString("AdminSelectTargetGroupsForExport.Expired")) : "";
                var optionalString = (WELRODOR.Utils.CommonHelper.GetBool(row["isOptional"], false) ? string.Format(" ({0})", mandator.ResourceString("AdminTool.General.Label.Search.IsMandatory.Optional")) : "");

                // The key is built from enum member names, so it reads
                // LearnerDesktop.ToggleControl.Status.<ItemType name>.<ProgressState
                // name>.Tooltip. From the next step on, resStringId holds resolved text rather
                // than a key.
                var resStringId = "LearnerDesktop.ToggleControl.Status." + itemType + "." + rowStatus + ".Tooltip";

                // The text is chosen in this order: the training booking status when
                // trainingStatus is set; otherwise the item-specific tooltip when its key exists
                // in the mandator's own or default bundles for the default language; otherwise the
                // generic text for the status.
                if (row["trainingStatus"] != DBNull.Value)
                    resStringId = mandator.ResourceString("LearnerDesktop.Trainings.BookingStatus." + row["trainingStatus"]);
                else if (mandator.ResourceBundles.Contains(mandator.ResourceBundles.DefaultLanguageId, resStringId, false) || mandator.Default.ResourceBundles.Contains(mandator.ResourceBundles.DefaultLanguageId, resStringId, false))
                    resStringId = mandator.ResourceString(resStringId);
                else
                    resStringId = mandator.ResourceString("LearnerDesktop.ToggleControl.Status.Generic." + rowStatus);

                // A notStarted item gets an empty status text, so its line ends at the colon apart
                // from any suffixes.
                if (rowStatus == ProgressState.notStarted)
                    resStringId = string.Empty;

                // The type label key uses the raw itemType column value as text, unlike the status
                // key, which uses the enum member name.
                statusString += string.Format("{0} {1}: {2}{3}{4}", mandator.ResourceString("AdminTool.AdminModuleDesigner.ModuleItemTypes." + row["itemType"].ToString()),
                    row["titleForLearners"],
                    resStringId,
                    expiredString,
                    optionalString) + Environment.NewLine;
            }

            return statusString;
        }
    }
}
