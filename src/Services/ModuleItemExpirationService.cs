/*
 * Runs the scheduled per-mandator steps for user item assignment, certification periods,
 * re-certification and re-qualification, timing each step with StopWatch and logging it. The
 * assignment and period methods only sequence BOExpiredItems job calls. The notification methods
 * read DataTable rows, use the mandator given by mandatorId or, when it is null, the one named by
 * each row's mandator_id. They then send mails through CoordinatedMailSender with a placeholder
 * combiner built for each message. In the re-certification and re-qualification loops, a row that
 * throws is logged and its user id is added to the caller's failedUsers list, so the remaining
 * rows still run.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Net.Mail;
using WELRODOR.Utils;
using Veldabex.BizObjects;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.BizObjects.Mail.UserSummary;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;

namespace Veldabex.Jobs.Services
{
    internal class ModuleItemExpirationService
    {
        internal static void UpdateUserItemAssignment(ILog log, string mandatorName, Guid? mandatorId)
        {
            // totalWatch spans all four steps, so the final log line reports the combined time and
            // the per-step lines show how it splits.
            StopWatch totalWatch = new StopWatch();

            StopWatch sw1 = new StopWatch();
            // The steps run in a fixed order: start, process, unassign, then remove duplicates,
            // each awaiting the previous call. JobProcessUserItemAssignment is the only step that
            // receives no mandatorId.
            BOExpiredItems.JobStartUserItemAssignment(mandatorId);
            sw1.EndTick(log, $"Handling JobStartUserItemAssignment {mandatorName} took: ", 1000);

            StopWatch sw2 = new StopWatch();
            BOExpiredItems.JobProcessUserItemAssignment();
            sw2.EndTick(log, $"Handling JobProcessUserItemAssignment {mandatorName} took: ", 1000);

            StopWatch sw3 = new StopWatch();
            BOExpiredItems.JobUnassignUserItemAssignment(mandatorId);
            sw3.EndTick(log, $"Handling JobUnassignUserItemAssignment {mandatorName} took: ", 1000);

            StopWatch sw4 = new StopWatch();
            BOExpiredItems.JobRemoveDuplicatesUserItemAssignment(mandatorId);
            sw4.EndTick(log, $"Handling JobRemoveDuplicatesUserItemAssignment {mandatorName} took: ", 1000);

            totalWatch.EndTick(log, "Full user item assignment took: ", 1000);
        }

        /// <summary>
        /// Runs only the last two steps of UpdateUserItemAssignment, unassign and then duplicate
        /// removal, with the same timing and logging.
        /// </summary>
        internal static void UnassignUserItemAssignment(ILog log, string mandatorName, Guid? mandatorId)
        {
            StopWatch totalWatch = new StopWatch();

            StopWatch sw3 = new StopWatch();
            BOExpiredItems.JobUnassignUserItemAssignment(mandatorId);
            sw3.EndTick(log, $"Handling JobUnassignUserItemAssignment {mandatorName} took: ", 1000);

            StopWatch sw4 = new StopWatch();
            BOExpiredItems.JobRemoveDuplicatesUserItemAssignment(mandatorId);
            sw4.EndTick(log, $"Handling JobRemoveDuplicatesUserItemAssignment {mandatorName} took: ", 1000);

            totalWatch.EndTick(log, "Full user item unassignment took: ", 1000);
        }

        /// <summary>
        /// Updates the certification period first and the certification history second, both scoped
        /// by the same mandatorId.
        /// </summary>
        internal static void UpdateUserItemCertificationPeriod(ILog log, string mandatorName, Guid? mandatorId)
        {
            StopWatch totalWatch = new StopWatch();

            StopWatch sw1 = new StopWatch();
            BOExpiredItems.JobUpdateUserItemCertificationPeriod(mandatorId);
            sw1.EndTick(log, $"Handling JobUpdateUserItemCertificationPeriod {mandatorName} took: ", 1000);

            StopWatch sw2 = new StopWatch();
            BOExpiredItems.JobUpdateUserItemCertificationHistory(mandatorId);
            sw2.EndTick(log, $"Handling JobUpdateUserItemCertificationHistory {mandatorName} took: ", 1000);

            totalWatch.EndTick(log, "Full user item certification period took: ", 1000);
        }

        /// <summary>
        /// Sends one recertification notification mail for each row returned by the query, with
        /// days and weeks to expiration passed as 0.
        /// </summary>
        internal static void ItemRecertificationNotification(ILog log, string mandatorName, Guid? mandatorId)
        {
            StopWatch totalWatch = new StopWatch();

            StopWatch sw = new StopWatch();
            DataTable dt = BOExpiredItems.GetUsersItemsForRecertificationNotification(mandatorId);
            sw.EndTick(log, $"Handling GetUsersItemsForRecertification {mandatorName} took: ", 1000);

            // When mandatorId is given, the mandator is looked up once before the loop. Otherwise
            // it is reloaded for every row from that row's mandator_id.
            Mandator mandator = null;
            if (mandatorId != null)
                mandator = BOMandator.GetMandator(mandatorId.Value);

            sw = new StopWatch();

            foreach (DataRow row in dt.Rows)
            {
                if (mandatorId == null)
                    mandator = BOMandator.GetMandator(row["mandator_id"].GetGuid());

                int userId = row["user_id"].GetInt(0);
                Guid moduleItemId = row["item_id"].GetGuid();
                // A row with no usable language_id falls back to 1031, and itemType_id falls back
                // to 0 in the line below.
                int languageId = row["language_id"].GetInt(1031);
                ItemType itemType = (ItemType)(row["itemType_id"].GetInt(0));
                string moduleItemName = row["title"].ToString();
                DateTime? overrideDate = row["overrideDate"].GetDate();

                // The mail key ends with the enum name of the item type, so each ItemType needs
                // its own mail code. The rows' overrideDate becomes the date shown in the mail.
                SendMail(mandator, userId, moduleItemId, languageId, $"Learner.Re-Zertifizierung.Main.User.{itemType.ToString()}", moduleItemName, 0, 0, overrideDate.Value);
            }
            sw.EndTick(log, $"Handling sending of {dt.Rows.Count} notifications {mandatorName} took: ", 1000);

            totalWatch.EndTick(log, $"Full user item recertification notification took: ", 1000);
        }

        /// <summary>
        /// For each row from the re-certification query, applies the actions flagged in
        /// expirationStatus and sends at most one alert mail. runtime is passed through to the
        /// query unchanged.
        /// </summary>
        internal static void UserItemReCertification(ILog log, string mandatorName, Guid? mandatorId, List<string> failedUsers, DateTime? runtime = null)
        {
            StopWatch totalWatch = new StopWatch();

            Mandator mandator = null;
            if (mandatorId != null)
                mandator = BOMandator.GetMandator(mandatorId.Value);

            DataTable dt = BOExpiredItems.GetUsersItemsForReCertification(mandatorId, runtime);

            foreach (DataRow row in dt.Rows)
            {
                if (mandatorId == null)
                    mandator = BOMandator.GetMandator(row["mandator_id"].GetGuid());

                int userId = row["user_id"].GetInt(0);
                Guid moduleItemId = row["item_id"].GetGuid();
                int languageId = row["language_id"].GetInt(1031);
                string firstname = row["firstname"].ToString();
                string lastname = row["lastname"].ToString();
                string moduleItemNameForLearners = row["titleForLearners"].ToString();
                // A missing expirationDate is replaced by the current local time, so the day count
                // below comes out near zero.
                DateTime expiryDate = row["expirationDate"].GetDate() != null ? row["expirationDate"].GetDate().Value : DateTime.Now;
                bool excludeFromAlert = row["excludeFromAlert"].GetBool(false);
                // These flags are true when the stored sent date is not DBNull, meaning that alert
                // was already recorded on an earlier run.
                bool overrideAlertSent = !(row["overrideAlertSentDate"] is DBNull);
                bool finalAlertSent = !(row["overrideFinalAlertSentDate"] is DBNull);
                // The raw column is cast straight to the flags enum, so one row can carry several
                // actions at once.
                BOExpiredItems.ExpirationAction expirationStatus = (BOExpiredItems.ExpirationAction)row["expirationStatus"];
                ItemType itemType = (ItemType)(row["itemType_id"].GetInt(0));
                
                try
                {
                    // receiptsSent keeps later actions in this row from mailing again once one
                    // alert has gone out. It is set even if SendMailToReceipients swallowed a send
                    // error.
                    bool receiptsSent = false;
                    // #1 - Certification Lapse
                    if ((expirationStatus & BOExpiredItems.ExpirationAction.MarkExpired) > 0)
                    {
                        if (!excludeFromAlert)
                        {
                            SendMailToReceipients(log, BOExpiredItems.ExpirationAction.MarkExpired, mandator, firstname, lastname, languageId, 0, 0, expiryDate, moduleItemId, itemType, moduleItemNameForLearners, userId);
                            receiptsSent = true;
                        }

                        // Unlike the two alerts below, MarkExpired has no already-sent check, and
                        // it records expiryDate rather than the current time.
                        BOExpiredItems.ExpireModuleItem(userId, moduleItemId, BOExpiredItems.ExpirationAction.MarkExpired, false, mandator.SystemUser.UserId, StatusChangeReasons.Other, expiryDate);
                    }

                    // Days are measured against the database clock and rounded. For example, 10.6
                    // days left gives 11. An expiry already in the past gives a negative value,
                    // which the next line clamps to 0.
                    int daysToExpiration = (int)Math.Round(expiryDate.Subtract(Veldabex.BizObjects.Tas.DataLayers.DataLayer.DatabaseTime).TotalDays);
                    daysToExpiration = Math.Max(0, daysToExpiration);

                    // Integer division truncates: 11 days gives 1 week, and 6 days gives 0.
                    int weeksToExpiration = daysToExpiration / 7;

                    // #2 - Final Alert
                    if ((expirationStatus & BOExpiredItems.ExpirationAction.FinalAlert) > 0 && !finalAlertSent)
                    {
                        if (!receiptsSent && !excludeFromAlert)
                        {
                            SendMailToReceipients(log, BOExpiredItems.ExpirationAction.FinalAlert, mandator, firstname, lastname, languageId, daysToExpiration, weeksToExpiration, expiryDate, moduleItemId, itemType, moduleItemNameForLearners, userId);
                            receiptsSent = true;
                        }

                        // The FinalAlert action is recorded even when no mail was sent because the
                        // row is excluded or an earlier action already mailed.
                        BOExpiredItems.ExpireModuleItem(userId, moduleItemId, BOExpiredItems.ExpirationAction.FinalAlert, false, mandator.SystemUser.UserId, StatusChangeReasons.Other, DateTime.Now);
                    }

                    // #3 - Certification Override Alert
                    if ((expirationStatus & BOExpiredItems.ExpirationAction.OverrideAlert) > 0 && !overrideAlertSent)
                    {
                        if (!receiptsSent && !excludeFromAlert)
                        {
                            SendMailToReceipients(log, BOExpiredItems.ExpirationAction.OverrideAlert, mandator, firstname, lastname, languageId, daysToExpiration, weeksToExpiration, expiryDate, moduleItemId, itemType, moduleItemNameForLearners, userId);
                            receiptsSent = true;
                        }

                        // The OverrideAlert action is recorded under the same rule as FinalAlert,
                        // using the current local time.
                        BOExpiredItems.ExpireModuleItem(userId, moduleItemId, BOExpiredItems.ExpirationAction.OverrideAlert, false, mandator.SystemUser.UserId, StatusChangeReasons.Other, DateTime.Now);
                    }
                }
                catch (Exception ex)
                {
                    // Only this row is abandoned. The loop continues, and the user id is reported
                    // back through failedUsers.
                    log.Error($"Module item re-certification processing failed for user {userId} with reason: {ex.Message}", ex);
                    failedUsers.Add(userId.ToString());
                }
            }

            totalWatch.EndTick(log, $"Full re-certification for mandator {mandatorName} took: ", 1000);
        }

        /// <summary>
        /// For each row from the re-qualification query that has activateReadyForNewScore set,
        /// optionally mails the user and then resets the item so a new score can be recorded. Other
        /// rows are skipped.
        /// </summary>
        internal static void UserItemReQualification(ILog log, string mandatorName, Guid? mandatorId, List<string> failedUsers, DateTime? runtime = null)
        {
            StopWatch totalWatch = new StopWatch();

            Mandator mandator = null;
            if (mandatorId != null)
                mandator = BOMandator.GetMandator(mandatorId.Value);

            DataTable dt = BOExpiredItems.GetUsersItemsForReQualification(mandatorId, runtime);

            foreach (DataRow row in dt.Rows)
            {
                int userId = row["user_id"].GetInt(0);
                Guid moduleItemId = row["item_id"].GetGuid();
                int languageId = row["language_id"].GetInt(1031);
                string firstname = row["firstname"].ToString();
                string lastname = row["lastname"].ToString();
                string moduleItemNameForLearners = row["titleForLearners"].ToString();
                DateTime? lastScoreDate = row["lastScoreDate"].GetDate();
                bool excludeFromAlert = row["excludeFromAlert"].GetBool(false);
                bool activateReadyForNewScore = row["activateReadyForNewScore"].GetBool(false);

                try
                {
                    // The mandator lookup sits inside the try here, so a failed lookup counts the
                    // row as a failed user instead of ending the run.
                    if (mandatorId == null)
                        mandator = BOMandator.GetMandator(row["mandator_id"].GetGuid());

                    if (activateReadyForNewScore)
                    {
                        // The mail needs both an unexcluded row and an existing last score date.
                        // ActivateReadyForNewScore below runs whether or not a mail was sent.
                        if (!excludeFromAlert && lastScoreDate != null)
                        {
                            int eductationTime = row["educationtime"].GetInt(0);
                            string qualification = row["qualificationName"].ToString();
                            DateTime? requalificationDate = row["requalificationdate"].GetDate();

                            SendReQualificationMail(mandator, userId, moduleItemId, languageId, firstname, lastname, moduleItemNameForLearners, eductationTime, qualification, requalificationDate);
                        }

                        BOExpiredItems.ActivateReadyForNewScore(userId, moduleItemId);
                    }
                }
                catch (Exception ex)
                {
                    log.Error($"Module item re-qualification processing failed for user {userId} with reason: {ex.Message}", ex);
                    failedUsers.Add(userId.ToString());
                }
            }

            totalWatch.EndTick(log, $"Full re-qualification for mandator {mandatorName} took: ", 1000);
        }

        /// <summary>
        /// Builds a re-qualification context from the row values and sends the mail with the fixed
        /// code key to the user, in the given language. Only the name and id are filled into the
        /// user details.
        /// </summary>
        public static void SendReQualificationMail(Mandator mandator, int userID, Guid itemId, int language, string firstname, string lastname, string moduleItemName, int educationtime, string qualification, DateTime? requalificationdate)
        {
            string mailCodeKey = "Requalification.Notification";
            Core.DTO.UserBasicDetails user = new Core.DTO.UserBasicDetails()
            {
                FirstName = firstname,
                LastName = lastname,
                UserId = userID
            };

            RequalificationNotificationContext requalificationNotificationContext = new RequalificationNotificationContext(itemId, moduleItemName, mandator.Id, mandator.Name, educationtime, qualification, requalificationdate, userID, user);

            MessagePlaceholderCombiner<IRequalificationNotificationContext> combiner = new MessagePlaceholderCombiner<IRequalificationNotificationContext>(requalificationNotificationContext, new RequalificationNotificationMailFactory(), new ActionExecutingUser());

            CoordinatedMailSender sender = new CoordinatedMailSender(mailCodeKey, requalificationNotificationContext, combiner);

            MailRecipient recipient = new MailRecipient()
            {
                LanguageId = language,
                UserId = userID
            };

            sender.SendEmail(recipient, null, userID);
        }
        /// <summary>
        /// Picks the mail code for an expiration action and sends it. Errors are logged as warnings
        /// and not rethrown, so the calling loop continues.
        /// </summary>
        private static void SendMailToReceipients(ILog log, BOExpiredItems.ExpirationAction expirationStatus, Mandator mandator, string firstname, string lastname, int languageID, int daysToExpiration, int weeksToExpiration, DateTime overrideDate, Guid moduleItemID, ItemType itemType, string moduleItemName, int userID)
        {
            try
            {
                string itemTypeName = itemType.ToString();
                string strIdentifier;
                // The identifiers do not match the enum names one to one. OverrideAlert maps to
                // FirstAlert, MarkExpired maps to OverrideAlert, and FinalAlert keeps its name.
                // Any other value yields an empty segment.
                switch (expirationStatus)
                {
                    case BOExpiredItems.ExpirationAction.OverrideAlert:
                        strIdentifier = "FirstAlert";
                        break;
                    case BOExpiredItems.ExpirationAction.MarkExpired:
                        strIdentifier = "OverrideAlert";
                        break;
                    case BOExpiredItems.ExpirationAction.FinalAlert:
                        strIdentifier = "FinalAlert";
                        break;
                    default:
                        strIdentifier = "";
                        break;
                }

                // For example, FinalAlert gives "ModuleItemStatusOverride.FinalAlert." followed by
                // the item type's enum name. This default is used unless the item names its own
                // template.
                string key = $"ModuleItemStatusOverride.{strIdentifier}.{itemTypeName}";

                // Each action reads a different variant template column from the item's data. A
                // missing value falls back to new Guid(), which equals Guid.Empty.
                DataRow dr = BOItems.GetItemData(moduleItemID);
                Guid? expirationMailTemplateId = null;
                if (expirationStatus == BOExpiredItems.ExpirationAction.MarkExpired)
                    expirationMailTemplateId = dr.GetColumnValue<Guid>(BOItems.Columns.ExpirationReminderVariantTemplateId, new Guid());
                else if (expirationStatus == BOExpiredItems.ExpirationAction.FinalAlert)
                    expirationMailTemplateId = dr.GetColumnValue<Guid>(BOItems.Columns.SecondReminderVariantTemplateId, new Guid());

                if (expirationStatus == BOExpiredItems.ExpirationAction.OverrideAlert)
                    expirationMailTemplateId = dr.GetColumnValue<Guid>(BOItems.Columns.FirstReminderVariantTemplateId, new Guid());

                // Only a non-empty id that resolves to an existing template replaces the default
                // key with that template's code key.
                if (expirationMailTemplateId != null && expirationMailTemplateId != Guid.Empty)
                {
                    DataRow mailTemplate = BOMailTemplates.GetTemplate(expirationMailTemplateId.Value);
                    if (mailTemplate != null)
                    {                        
                        key = mailTemplate[BOMailTemplates.Columns.Codekey].ToString();
                    }
                }

                SendMail(mandator, userID, moduleItemID, languageID, key, moduleItemName, daysToExpiration, weeksToExpiration, overrideDate);
            }
            catch (Exception ex)
            {
                // The warning names the mandator and the user, and the exception is passed to the
                // log.
                log.Warn($"Could not send message for {mandator.Name}: {firstname} {lastname} ({userID})", ex);
            }
        }

        /// <summary>
        /// Recalculates the quota data for users after the status updates, with no mandator scope,
        /// and logs how long it took.
        /// </summary>
        internal static void UpdateQuotaCalculation(ILog log)
        {
            StopWatch sw = new StopWatch();
            log.InfoFormat("Updating users quota information after recertification/requalifaction status update");
            BOExpiredItems.UpdateQuotaCalculation();
            sw.EndTick(log, "sp_StatsCalculateLearningStatusQuota took: ", 1000);
        }

        // Send the actual mail
        private static void SendMail(Mandator mandator, int userID, Guid? itemId, int language, string mailCodeKey, string moduleItemName, int expirationTimeDays, int expirationTimeWeeks, DateTime overrideDate)
        {
            // Both dates use the mandator's short date format for the recipient's language,
            // formatted with the invariant culture.
            string expirationDateString = overrideDate.ToString(mandator.ResourceString(language, "ShortDateFormatString"), CultureInfo.InvariantCulture);
            // The override expiration date shown in the mail is one calendar day before
            // overrideDate.
            string overrideExpirationDateString = overrideDate.AddDays(-1).ToString(mandator.ResourceString(language, "ShortDateFormatString"), CultureInfo.InvariantCulture);

            // Days and weeks are passed to the context as strings. A null itemId becomes
            // Guid.Empty here, but the sender below receives itemId unchanged.
            ModuleItemExpirationContext moduleItemExpirationContext = new ModuleItemExpirationContext(moduleItemName, expirationTimeDays.ToString(), expirationTimeWeeks.ToString(), expirationDateString, overrideExpirationDateString, itemId.GetValueOrDefault(Guid.Empty), mandator.Id, userID);

            MessagePlaceholderCombiner<IModuleItemExpirationContext> combiner = new MessagePlaceholderCombiner<IModuleItemExpirationContext>(moduleItemExpirationContext, new ModuleItemExpirationMailFactory(), new ActionExecutingUser());

            CoordinatedMailSender sender = new CoordinatedMailSender(mailCodeKey, moduleItemExpirationContext, combiner, itemId);

            // Mail goes to the user, in the language passed in by the caller.
            MailRecipient recipient = new MailRecipient()
            {
                LanguageId = language,
                UserId = userID
            };

            sender.SendEmail(recipient, null, userID);
        }
    }
}
