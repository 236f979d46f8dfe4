/*
 * Sends calendar-year recertification mails for each mandator and updates item status records. Run
 * fills a cache of date formats per language, then calls RunForMandator for each mandator whose
 * setting is on. RunForMandator fixes the execution date and the end-of-year values derived from
 * it in instance fields, then runs three passes in order: expirations, beginnings and reminder
 * notifications. Each pass fetches records from CalendarYearlyCertification, skips records without
 * a user id and mails the user through CoordinatedMailSender; beginnings expire items before
 * mailing, while the other passes record or expire only after a successful send. The reminder pass
 * also groups records per item and mails the responsible managers with a generated attachment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Timers;
using Veldabex.BizObjects;
using Veldabex.BizObjects.CalendarYearlyCertification;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Jobs;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.BizObjects.Mail.Senders;
using Veldabex.BizObjects.Tas.Export;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.DataAccess.ModulItems;

namespace Veldabex.Jobs.JobsLib
{
    /// <summary>
    /// Job run by the VeldabexJob base; all per-mandator date values live in instance fields, so a
    /// pass must only run after RunForMandator has set them.
    /// </summary>
    public class CalendarYearlyCertificationJob : VeldabexJob
    {
        /// <summary>
        /// Reference date for every query and mail in a pass; reset per mandator from RunTime or
        /// the database clock.
        /// </summary>
        private DateTime _executionDate;
        /// <summary>
        /// Last second of the execution year; for any execution date in year Y this is 31 December
        /// of Y at 23:59:59.
        /// </summary>
        private DateTime _endOfExecutionYear;
        private DateTime _startOfYearAfterExecution;
        /// <summary>
        /// Held as strings because they go straight into mail contexts as placeholder text; the
        /// weeks value below is kept the same way.
        /// </summary>
        private string _daysTillEndOfExecutionYear;
        private string _weeksTillEndOfExecutionYear;
        /// <summary>
        /// Language id to short date format, filled once per Run across all mandators; the first
        /// mandator that lists a language supplies its format.
        /// </summary>
        private Dictionary<int, string> _shortDateFormats = new Dictionary<int, string>();

        private static log4net.ILog Log = log4net.LogManager.GetLogger
            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Template codekey for manager mails, used when a notification carries no manager content
        /// variant.
        /// </summary>
        static readonly string ResponsiblePersonInformationCodekey = "AdminTool.Re-Zertifizierung.ResponsiblePerson.Information";

        protected override void Run()
        {
            // When ForceFail is "Run" the job throws before any mandator is processed.
            if (ForceFail == "Run")
            {
                throw new Exception(ForceFail);
            }
            // Built before the loop because every pass formats dates through GetShortDateFormat,
            // which reads this cache.
            PopulateShortDateFormatsForMandators();
            foreach(Mandator m in Mandators)
            {
                RunForMandator(m);
            }
        }
        
        public void RunForMandator(Mandator mandator)
        {
            // If the setting is off, nothing runs for this mandator and the date fields keep the
            // values of the previous mandator.
            if (!new VeldabexSettings(mandator.GetSetting).AdminTool.DefaultValues.CalendarYearlyRecertificationActive)
            {
                Log.Info($"Calendar Yearly Recertification is not active for mandator '{mandator.Name}'. Skipping job run.");
                return;
            }

            // Recomputed for each mandator, so mandators in one run share the same RunTime but
            // read the database clock separately when it is absent.
            _executionDate = this.RunTime?.DateTime ?? Database.GetDatabaseTime();
            _endOfExecutionYear = new DateTime(_executionDate.Year, 12, 31, 23, 59, 59);
            _startOfYearAfterExecution = new DateTime(_executionDate.Year+1, 1, 1);
            // Measured to midnight starting the next year; e.g. 19.5 days left gives days "19" and
            // 19.5 / 7 = 2.78 gives weeks "2", as the int casts truncate.
            var durationTillNewYear = _startOfYearAfterExecution - _executionDate;
            _daysTillEndOfExecutionYear = ((int)durationTillNewYear.TotalDays).ToString();
            _weeksTillEndOfExecutionYear = ((int)(durationTillNewYear.TotalDays / 7)).ToString();

            Log.Info($"Running Calendar Yearly Certification Job at: {_executionDate} for Mandator: {mandator.Name}");
                
            // Each pass logs and returns false when its fetch fails; the result is ignored, so the
            // later passes still run.
            ProcessExpirations(mandator);
            ProcessBeginnings(mandator);
            ProcessNotifications(mandator);
        }

        private void PopulateShortDateFormatsForMandators()
        {
            _shortDateFormats.Clear();
            foreach (Mandator m in Mandators)
            {
                // Except skips languages already cached, so a later mandator never overwrites a
                // format added by an earlier one.
                foreach (int language in m.Languages.Except(_shortDateFormats.Keys))
                {
                    _shortDateFormats.Add(language, m.ResourceString(language, "ShortDateFormatString"));
                }

            }
        }

        private bool ProcessExpirations(Mandator mandator)
        {
            var expirationCallResult = new CalendarYearlyCertification().GetExpiringCalendarYearlyCertifications(mandator.Id, _executionDate);
            // On a failed fetch nothing is mailed for this mandator's expirations; the caller
            // ignores the false.
            if (expirationCallResult.Failure)
            {
                Log.Error($"Call to get expirations for mandator {mandator.Name} failed with error: {expirationCallResult.Error}");
                return false;
            }

            foreach(var expiry in expirationCallResult.Value)
            {
                // Records without a user id cannot be mailed or marked, so they are only logged.
                if (expiry?.User?.UserId == null)
                {
                    log.Warn($"Null user ID in calendar yearly expiry record, skipping record for item {expiry.ItemId}.");
                    continue;
                }
                // Users without a business email are skipped silently, and no handled notification
                // is recorded for them.
                if (String.IsNullOrEmpty(expiry.User.BusinessEmail))
                {
                    continue;
                }
                // A failed mail is logged and the loop moves on to the next record.
                Result sendMailResult = SendExpiryMailAndSetDate(mandator, expiry);
                if (!sendMailResult.Success)
                {
                    log.Error($"Failed to send calendar yearly expiry mail to '{expiry.User.BusinessEmail}' with error: {sendMailResult.Error}");
                }
            }
            return true;
        }

        private Result SendExpiryMailAndSetDate(Mandator mandator, CalendarYearlyCertificationExpiry expiry)
        {
            // The caller has already checked that the user id is not null.
            int userId = expiry.User.UserId.Value;
            string shortDateFormat = GetShortDateFormat(expiry.User.LanguageId, mandator);

            // Period bounds come from the certification type, start year and interval; this
            // overload takes no execution date.
            var certificationStartEnd = new CalendarYearlyCertification().GetStartAndEndOfCertification(expiry.CertificationType, expiry.CertYearlyStartYear.Value, expiry.CertYearlyInterval.Value);
            // The days and weeks placeholders are "0" here, and the two date strings are the
            // execution date and the day before it; the reminder path fills these same positions
            // with the end of the year and the start of the next one.
            IModuleItemExpirationContext expiryMailContext = new ModuleItemExpirationContext(
                expiry.ItemTitle,
                "0",
                "0",
                _executionDate.ToString(shortDateFormat),
                (_executionDate.AddDays(-1)).ToString(shortDateFormat),
                expiry.ItemId,
                mandator.Id,
                userId,
                certificationStartDate: certificationStartEnd.Item1,
                certificationEndDate: certificationStartEnd.Item2);

            MessagePlaceholderCombiner<IModuleItemExpirationContext> expiryPlaceholderCombiner =
                new MessagePlaceholderCombiner<IModuleItemExpirationContext>(expiryMailContext, new ModuleItemExpirationMailFactory(), new ActionExecutingUser());

            // Uses the item's expiry variant when set, otherwise a key built from the item type,
            // e.g. type X gives "ModuleItemStatusOverride.OverrideAlert.X".
            var sendMailResult = new CoordinatedMailSender(
                expiry.ExpiryVariantTemplateCodekey ?? $"ModuleItemStatusOverride.OverrideAlert.{expiry.ItemType}",
                expiryMailContext, expiryPlaceholderCombiner, expiry.ItemId, null)
                .SendEmail(new MailRecipient(expiry.User), null, userId);

            // On a failed send the notification is not marked as handled.
            if (!sendMailResult.Success)
            {
                return sendMailResult;
            }

            // Marked as handled only after a successful send, with type
            // YearlyRecertificationItemExpired.
            BOModules.UserNotificationHandled(userId, expiry.ItemId, UserNotificationType.YearlyRecertificationItemExpired);
            return Result.Ok();
        }
        private bool ProcessBeginnings(Mandator mandator)
        {
            // When ForceFail is "ProcessBeginnings" the exception leaves RunForMandator and Run,
            // so the notification pass and any remaining mandators do not run.
            if (ForceFail == "ProcessBeginnings")
            {
                throw new Exception(ForceFail);
            }
            // One instance serves both the fetch and the period calculations in the loop.
            CalendarYearlyCertification certification = new CalendarYearlyCertification();
            var beginCallResult = certification.GetBeginningCalendarYearlyCertifications(mandator.Id, _executionDate);
            if (beginCallResult.Failure)
            {
                Log.Error($"Call to get beginnnings for mandator {mandator.Name} failed with error: {beginCallResult.Error}");
                return false;
            }

            foreach(var begin in beginCallResult.Value)
            {
                if (begin?.User?.UserId == null)
                {
                    log.Warn($"Null user ID in calendar yearly begin record, skipping record for item {begin.ItemId}.");
                    continue;
                }
                // Unlike the other period calls, this one passes _executionDate to the
                // calculation.
                Tuple<DateTime, DateTime> startEnd = certification.GetStartAndEndOfCertification(begin.CertificationType, begin.CertYearlyStartYear.Value, begin.CertYearlyInterval.Value, _executionDate);
                
                // Expires the item when it was never opened or was last opened before the current
                // period starts; e.g. a period starting in year Y with a last opening in Y-1 is
                // expired.
                if(begin.LastOpenStatusDate == null || begin.LastOpenStatusDate.Value < startEnd.Item1)
                {
                    try
                    {
                        // Runs as the mandator's script user, with the expiry time set to the last
                        // second of the year before the period's start year.
                        BOExpiredItems.ExpireModuleItem(begin.User.UserId.Value, begin.ItemId, BOExpiredItems.ExpirationAction.CalendarYearlyEnded, false, mandator.ScriptUser.UserId, StatusChangeReasons.CalendarYearlyEnded, new DateTime(startEnd.Item1.Year-1,12,31,23,59,59));
                    }
                    catch(Exception ex)
                    {
                        Log.Error($"Expiry for user {begin.User.UserId} and item {begin.ItemId} failed.", ex);
                        // Each failure is logged per record, so the other records still get
                        // processed.
                        continue; // Skip notification until expiry successful.
                    }
                }

                
                // The expiry step above has already run even for users who get no mail.
                if (String.IsNullOrEmpty(begin.User.BusinessEmail))
                {
                    continue;
                }
                Result sendMailResult = SendBeginMailAndSetDate(mandator, begin);
                if (!sendMailResult.Success)
                {
                    log.Error($"Failed to send calendar yearly expiry mail to '{begin.User.BusinessEmail}' with error: {sendMailResult.Error}");
                }
            }
            return true;
        }

        private Result SendBeginMailAndSetDate(Mandator mandator, CalendarYearlyCertificationBegin begin)
        {
            // Fails with the whole record serialized as JSON by Newtonsoft, so the log shows which
            // record had no id.
            if (!begin.User.UserId.HasValue)
            {
                return Result.Fail($"Tried to send begin mail for user object with no user Id, other details: {Newtonsoft.Json.JsonConvert.SerializeObject(begin)}");
            }
            int userId = begin.User.UserId.Value;

            // The begin context is built from the whole record; unlike the other paths, no date
            // strings are formatted here.
            CalendarYearlyBeginContext beginMailContext = new CalendarYearlyBeginContext(begin, mandator.Id);
            var beginPlaceholderCombiner = new MessagePlaceholderCombiner<CalendarYearlyBeginContext>(beginMailContext, new CalendarYearlyBeginMailFactory(), new ActionExecutingUser());

            // The default key is a single constant, not one built from the item type as in the
            // expiry and reminder paths.
            var sendMailResult = new CoordinatedMailSender(
                begin.BeginVariantTemplateCodekey ?? "ModuleItemStatusOverride.BeginNotification", 
                beginMailContext, 
                beginPlaceholderCombiner, 
                begin.ItemId, 
                null)
                .SendEmail(new MailRecipient(begin.User), null, userId);

            if (!sendMailResult.Success)
            {
                return sendMailResult;
            }

            // Marked as handled only after a successful send, with type
            // YearlyRecertificationItemBegan and the execution date passed explicitly.
            BOModules.UserNotificationHandled(userId, begin.ItemId, UserNotificationType.YearlyRecertificationItemBegan, _executionDate);
            return Result.Ok();
        }

        private bool ProcessNotifications(Mandator mandator)
        {
            CalendarYearlyCertification certification = new CalendarYearlyCertification();
            var notificationCallResult = certification.GetCalendarYearlyCertificationNotifications(mandator.Id, _executionDate);
            if (notificationCallResult.Failure)
            {
                Log.Error($"Call to get notifications for mandator {mandator.Name} failed with error: {notificationCallResult.Error}");
                return false;
            }
            // With no records there is also nothing to group for managers.
            if (notificationCallResult.Value.Count == 0)
            {
                return true;
            }

            foreach(var notification in notificationCallResult.Value)
            {
                if (notification?.User?.UserId == null)
                {
                    log.Warn($"Null user ID in calendar yearly notification record, skipping record for item {notification.ItemId}.");
                    continue;
                }

                // Each user gets a mail first; the item is expired only if that mail succeeds.
                var sendMailResult = SendNotificationAndSetDate(mandator, notification);
                if (sendMailResult.Failure)
                {
                    Log.WarnFormat("Failed to take notification action for notification, error: {0}", sendMailResult.Error);
                }
            }

            // Distinct keeps the first record of each group the comparer treats as equal. Each
            // survivor is mapped by its most urgent reminder, and entries lacking manager
            // recipients, start year or interval are dropped. Records whose user mail failed are
            // included too.
            List<ManagerNotificationInfo> managerNotifications = notificationCallResult.Value
                .Distinct(CalendarYearlyNotificationComparer.ManagerNotificationComparer)
                .Select(CreateManagerNotificationInfo)
                .Where(mni => mni.ManagerRecipients != null && mni.CertificationStartYear != null && mni.CertificationInterval != null)
                .ToList();

            foreach (var managerNotification in managerNotifications)
            {
                Guid itemId = managerNotification.ItemId;
                ManagerReCertNotificationRecipient recipientManagers = managerNotification.ManagerRecipients.Value;
                // Collects every user on this item that has an id, whether or not their own
                // reminder mail succeeded.
                List<int> managedUsersIds = notificationCallResult.Value.Where(notification => notification.ItemId == itemId && notification.User?.UserId != null)
                    .Select(notification => notification.User.UserId.Value).ToList();

                
                // Gives each manager the list of managed user ids they receive; on failure this
                // item's manager mails are skipped.
                var managerUsersResult = certification.GetManagerUsers(managedUsersIds, recipientManagers);
                if (managerUsersResult.Failure)
                {
                    Log.ErrorFormat("Call to retrieve notification users groups failed, skipping item {0}", itemId);
                    continue;
                }
                Tuple<DateTime, DateTime> startEnd = certification.GetStartAndEndOfCertification(managerNotification.CertificationType, managerNotification.CertificationStartYear.Value, managerNotification.CertificationInterval.Value);
                // Passes the full notification list for all items; the attachment generator also
                // gets the item id.
                SendEmailToTheManagersForItem(mandator, managerUsersResult.Value, itemId, managerNotification.ItemTitle, notificationCallResult.Value, managerNotification.ContentVariantCodekey, startEnd.Item1, startEnd.Item2);
            }
            return true;
        }

        private Result SendNotificationAndSetDate(Mandator mandator, CalendarYearlyCertificationNotification notification)
        {
            // Second reminder outranks the first; with neither flag set no mail is sent and
            // nothing is expired.
            BOExpiredItems.ExpirationAction? mostUrgentExpiringItemAction = GetMostUrgentExpirationNotification(notification.ExpirationActions);
            if (!mostUrgentExpiringItemAction.HasValue)
            {
                // The caller logs this failure as a warning.
                return Result.Fail($"Unrecognised or unavailable action from expiration actions {notification.ExpirationActions}");
            }
            var sendMailResult = SendNotificationMail(mandator, notification, mostUrgentExpiringItemAction.Value);

            if (sendMailResult.Success)
            {
                // Expires with the chosen reminder as the action, as the system user, with reason
                // None at the execution date.
                BOExpiredItems.ExpireModuleItem(notification.User.UserId.Value, notification.ItemId, mostUrgentExpiringItemAction.Value, false, mandator.SystemUser.UserId, StatusChangeReasons.None, _executionDate);
            }
            return sendMailResult;
        }

        private static string GetNotificationCodekey(BOExpiredItems.ExpirationAction action, CalendarYearlyCertificationNotification notification)
        {
            // Item variants override the defaults only when non-empty; the expiry and begin paths
            // use ?? and would also take an empty string.
            if (action == BOExpiredItems.ExpirationAction.CalendarYearlySecondReminder &&
                !String.IsNullOrEmpty(notification.SecondReminderVariantTemplateCodekey))
            {
                return notification.SecondReminderVariantTemplateCodekey;
            }
            if (action == BOExpiredItems.ExpirationAction.CalendarYearlyFirstReminder &&
                !String.IsNullOrEmpty(notification.FirstReminderVariantTemplateCodekey))
            {
                return notification.FirstReminderVariantTemplateCodekey;
            }

            string defaultNotificationVariantName;
            switch (action)
            {
                case BOExpiredItems.ExpirationAction.CalendarYearlySecondReminder:
                    defaultNotificationVariantName = "FinalAlert";
                    break;
                case BOExpiredItems.ExpirationAction.CalendarYearlyFirstReminder:
                    defaultNotificationVariantName = "FirstAlert";
                    break;
                // The callers here pass only the two reminder actions, so this null key is reached
                // only by other actions.
                default:
                    Log.Error($"Unsupported expiration action {action} when trying to find default mail template.");
                    return null;
            }

            // For example, a first reminder on item type X gives
            // "ModuleItemStatusOverride.FirstAlert.X".
            return $"ModuleItemStatusOverride.{defaultNotificationVariantName}.{notification.ItemType}";
        }

        private static bool HasAction(int expirationActions, BOExpiredItems.ExpirationAction action)
        {
            // True only when all bits of the action are set; for an action worth 4, flags 6 give 6
            // & 4 = 4, a match, while flags 3 give 0.
            return (expirationActions & (int)action) == (int)action;
        }

        private string GetShortDateFormat(int languageId, Mandator mandator)
        {
            // A cache miss reads the mandator's fallback language format on each call without
            // caching it.
            if (_shortDateFormats.ContainsKey(languageId))
            {
                return _shortDateFormats[languageId];
            }
            return mandator.ResourceString(mandator.FallbackLanguage, "ShortDateFormatString");
        }

        private Result SendNotificationMail(Mandator mandator, CalendarYearlyCertificationNotification notification, BOExpiredItems.ExpirationAction action)
        {
            // The caller has already checked that the user id is not null.
            int userId = notification.User.UserId.Value;

            string shortDateFormat = GetShortDateFormat(notification.User.LanguageId, mandator);

            var certificationStartEnd = new CalendarYearlyCertification().GetStartAndEndOfCertification(notification.CertificationType, notification.CertYearlyStartYear.Value, notification.CertYearlyInterval.Value);
            // Unlike the expiry context, this one gets real days and weeks left and the raw
            // execution date as an extra argument.
            IModuleItemExpirationContext expiryMailContext = new ModuleItemExpirationContext(
                notification.ItemTitle, 
                _daysTillEndOfExecutionYear, 
                _weeksTillEndOfExecutionYear, 
                _endOfExecutionYear.ToString(shortDateFormat), 
                _startOfYearAfterExecution.ToString(shortDateFormat), 
                notification.ItemId, 
                mandator.Id, 
                userId,
                _executionDate,
                certificationStartDate: certificationStartEnd.Item1,
                certificationEndDate: certificationStartEnd.Item2);

            MessagePlaceholderCombiner<IModuleItemExpirationContext> expiryPlaceholderCombiner = 
                new MessagePlaceholderCombiner<IModuleItemExpirationContext>(expiryMailContext, new ModuleItemExpirationMailFactory(), new ActionExecutingUser());

            // The codekey is null only for actions GetNotificationCodekey does not support.
            return new CoordinatedMailSender(
                GetNotificationCodekey(action, notification), 
                expiryMailContext, 
                expiryPlaceholderCombiner, 
                notification.ItemId, 
                null)
                .SendEmail(new MailRecipient(notification.User), null, userId);
        }

        private void SendEmailToTheManagersForItem(Mandator mandator, Dictionary<UserBasicDetails, List<int>> managerUsers, Guid itemId, string itemTitle, List<CalendarYearlyCertificationNotification> notifications, string contentVariantCodekey, DateTime startOfCertification, DateTime endOfCertification)
        {
            // Created once per item and shared by every manager mail for it through the attachment
            // parameters.
            Dictionary<List<int>, Guid> fileIds = new Dictionary<List<int>, Guid>();
            // One mail per manager, each formatted in the manager's language and addressed to the
            // manager's user id.
            foreach (var managerUser in managerUsers.Keys)
            {
                string shortDateFormat = GetShortDateFormat(managerUser.LanguageId, mandator);

                IModuleItemExpirationContext expiryMailContext = new ModuleItemExpirationContext(
                    itemTitle, 
                    _daysTillEndOfExecutionYear, 
                    _weeksTillEndOfExecutionYear, 
                    _endOfExecutionYear.ToString(shortDateFormat), 
                    _startOfYearAfterExecution.ToString(shortDateFormat), 
                    itemId, 
                    mandator.Id, 
                    managerUser.UserId.Value,
                    _executionDate,
                    certificationStartDate: startOfCertification,
                    certificationEndDate: endOfCertification);

                MessagePlaceholderCombiner<IModuleItemExpirationContext> expiryPlaceholderCombiner =
                    new MessagePlaceholderCombiner<IModuleItemExpirationContext>(expiryMailContext, new ModuleItemExpirationMailFactory(), new ActionExecutingUser());

                // The send result is not checked, so a failed manager mail is neither logged nor
                // retried here. The attachment is built from only the user ids mapped to this
                // manager.
                new CustomSubjectBodyMailSender(
                    contentVariantCodekey ?? ResponsiblePersonInformationCodekey, 
                    expiryMailContext, 
                    expiryPlaceholderCombiner, 
                    null, 
                    null, 
                    managerUser.BusinessEmail, 
                    null,
                    itemId)
                        .SendEmail(new MailRecipient(managerUser), null, null, null, null, new ManagerUsersNotificationAttachmentGenerator(
                            new ManagerUsersRecertificationNotificationGenerator(new ManagerUsersExcelListParameters()
                            {
                                itemId = itemId,
                                mandator = mandator,
                                notifications = notifications,
                                userIds = managerUsers[managerUser],
                                fileIds = fileIds
                            })));
            }
        }

        /// <summary>
        /// Used as the Select projection when grouping records for manager mails.
        /// </summary>
        private ManagerNotificationInfo CreateManagerNotificationInfo(CalendarYearlyCertificationNotification notification)
        {
            return new ManagerNotificationInfo(notification, GetMostUrgentExpirationNotification(notification.ExpirationActions));
        }

        /// <summary>
        /// Checks the second reminder first, so a record flagged for both reminders is treated as a
        /// second reminder; returns null when neither flag is set.
        /// </summary>
        private BOExpiredItems.ExpirationAction? GetMostUrgentExpirationNotification(int expirationActions)
        {
            if (HasAction(expirationActions, BOExpiredItems.ExpirationAction.CalendarYearlySecondReminder))
            {
                return BOExpiredItems.ExpirationAction.CalendarYearlySecondReminder;
            }
            else if (HasAction(expirationActions, BOExpiredItems.ExpirationAction.CalendarYearlyFirstReminder))
            {
                return BOExpiredItems.ExpirationAction.CalendarYearlyFirstReminder;
            }
            return null;
        }

        /// <summary>
        /// Per-item data for a manager mail, with recipients and template chosen by the record's
        /// most urgent reminder.
        /// </summary>
        private class ManagerNotificationInfo
        {
            public Guid ItemId { get; set; }
            public string ItemTitle { get; }
            public ManagerReCertNotificationRecipient? ManagerRecipients { get; set; }
            public string ContentVariantCodekey { get; }
            public CertificationType CertificationType { get; }
            public short? CertificationStartYear { get; }
            public byte? CertificationInterval { get; }

            public ManagerNotificationInfo(CalendarYearlyCertificationNotification notification, BOExpiredItems.ExpirationAction? expirationAction)
            {
                ItemId = notification.ItemId;
                ItemTitle = notification.ItemTitle;
                // Null when there is no reminder action, which makes the filter in
                // ProcessNotifications drop the entry.
                ManagerRecipients = GetRecipientManagers(expirationAction, notification.ManagerFirstReminderNotificationRecipients, notification.ManagerSecondReminderNotificationRecipients);
                // May be null, in which case SendEmailToTheManagersForItem falls back to
                // ResponsiblePersonInformationCodekey.
                ContentVariantCodekey = GetManagerVariantTemplate(expirationAction, notification.ManagerFirstReminderVariantTemplateCodekey, notification.ManagerSecondReminderVariantTemplateCodekey);
                CertificationType = notification.CertificationType;
                CertificationStartYear = notification.CertYearlyStartYear;
                CertificationInterval = notification.CertYearlyInterval;
            }

            private ManagerReCertNotificationRecipient? GetRecipientManagers(BOExpiredItems.ExpirationAction? expirationAction, ManagerReCertNotificationRecipient? firstReminderRecipientManagers, ManagerReCertNotificationRecipient? secondReminderRecipientManagers)
            {
                if (expirationAction == BOExpiredItems.ExpirationAction.CalendarYearlySecondReminder)
                {
                    return secondReminderRecipientManagers;
                }
                else if (expirationAction == BOExpiredItems.ExpirationAction.CalendarYearlyFirstReminder)
                {
                    return firstReminderRecipientManagers;
                }
                return null;
            }

            private string GetManagerVariantTemplate(BOExpiredItems.ExpirationAction? expirationAction, string managerFirstReminderVariantCodekey, string managerSecondReminderVariantCodekey)
            {
                if (expirationAction == BOExpiredItems.ExpirationAction.CalendarYearlySecondReminder)
                {
                    return managerSecondReminderVariantCodekey;
                }
                else if (expirationAction == BOExpiredItems.ExpirationAction.CalendarYearlyFirstReminder)
                {
                    return managerFirstReminderVariantCodekey;
                }
                return null;
            }
        }
    }
}
