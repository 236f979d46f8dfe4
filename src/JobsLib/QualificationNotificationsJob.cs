/*
 * Sends qualification notification mails for each mandator in Mandators. Run takes one timestamp
 * for the whole pass and asks each mandator for the notification ids due at that time. It hands
 * each id to NotifyQualificationNotificationUsers, which loads the users to notify under the
 * mandator's status and lock settings. That method sends each user the template named in the
 * user's row and then marks the notification handled for that user. Failures are caught separately
 * per mandator, per id lookup and per user, so a failure skips only its own scope.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

using log4net;
using Newtonsoft.Json;
using WELRODOR.Utils;
using Veldabex.BizObjects;
using Veldabex.BizObjects.AppUser;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.Core.DTO;

namespace Veldabex.Jobs.JobsLib
{
    public class QualificationNotificationsJob : VeldabexJob
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        protected override void Run()
        {
            // Captured once so every mandator in this pass is queried against the same instant,
            // however long the earlier mandators take.
            var currentTime = DateTime.Now;
            foreach (Mandator mandator in Mandators)
            {
                // A failure while processing one mandator is logged, and the loop continues with
                // the next mandator.
                try
                {
                    IEnumerable<Guid> qualificationNotificationIds = GetMandatorQualificationNotifications(mandator.Id, mandator.Name, currentTime);
                    foreach (Guid qualificationNotificationsId in qualificationNotificationIds)
                    {
                        NotifyQualificationNotificationUsers(mandator, qualificationNotificationsId, mandator.Name);
                    }
                }
                catch (Exception exc)
                {
                    log.Error($"Caught exception while running QualificationNotificationsJob -> processing Mandator '{mandator.Name}'.", exc);
                }
            }
        }

        public void NotifyQualificationNotificationUsers(Mandator mandator, Guid qualificationNotificationsId, string mandatorName)
        {
            // Starts empty so that a failed lookup below leaves zero rows to loop over instead of
            // a null table.
            DataTable users = new DataTable();
            try
            {
                // Both settings feed the user query: which user statuses may be notified and
                // whether locked users are left out.
                var userStatusesToFilterBy = new VeldabexSettings(mandator.GetSetting).Jobs.QualificationNotifications.GetAvailableUserStatusesForNotifications();
                var excludeLockedUsers = new VeldabexSettings(mandator.GetSetting).Jobs.QualificationNotifications.ExcludeLockedUsersFromNotifications;
                users = BOQualifications.GetQualificationNotificationUsersToNotify(mandator.Id, qualificationNotificationsId
                                                                                 , mandator.MailNotificationManagersOfHigherOu
                                                                                 , userStatusesToFilterBy, excludeLockedUsers);
            }
            catch (Exception exc)
            {
                log.Warn($"Could not retreive users for notifying for the qualification notification ID {qualificationNotificationsId} related to the mandator {mandatorName}", exc);
            }

            // Checked after the lookup, whose exceptions were already caught and logged, so a
            // missing mandator ends here without sending anything.
            if (mandator is null)
            {
                log.Warn($"Mandator with the name {mandatorName} is not initialized for retrieving users for notifying for the qualification notification");
                return;
            }

            foreach (DataRow user in users.Rows)
            {
                // Row values come with fallbacks: a user id of 0, language 1031, the current
                // calendar year, and a following year one above the resolved current year. The
                // duration columns are turned into display strings.
                var userId = CommonHelper.GetInt(user["UserId"], 0);
                var template = user["MailTemplateCodekey"].ToString();
                var userManagerMails = user["managers"].ToString();
                var userLanguageId = CommonHelper.GetInt(user["LanguageId"], 1031);
                var internalId = user["InternalId"].ToString();
                var strCurrentEducationTime = CommonHelper.GetDurationString(user["CurrentYearlyEducationTime"]);
                var qualificationCurrentMinTime = CommonHelper.GetDurationString(user["QualificationCurrentMinTime"]);
                var targetTime = CommonHelper.GetDurationString(user["TargetYearlyEducationTime"]);
                var deltaTime = CommonHelper.GetDurationString(user["DeltaYearlyEducationTime"]);
                var currentYear = CommonHelper.GetInt(user["CurrentYear"], DateTime.Now.Year);
                var followingYear = CommonHelper.GetInt(user["FollowingYear"], currentYear + 1);
                var qualificationName = user["QualificationName"].ToString();
                var qualificationId = CommonHelper.GetGuid(user["QualificationId"]);

                try
                {
                    var userBasicDetails = new UserBasicDetails
                    {
                        UserId = userId,
                        LanguageId = userLanguageId
                    };

                    var context = new QualificationNotificationContext(mandatorId: mandator.Id, 
                                                                       currentEducationTime: strCurrentEducationTime, 
                                                                       targetTime: targetTime, 
                                                                       qualificationCurrentMinTime: qualificationCurrentMinTime, 
                                                                       deltaTime: deltaTime, 
                                                                       currentYear: currentYear, 
                                                                       followingYear: followingYear, 
                                                                       qualificationName: qualificationName, 
                                                                       internalId: internalId, 
                                                                       managerEmails: userManagerMails, 
                                                                       userBasicDetails: userBasicDetails);
                    var actionExecutingUser = new ActionExecutingUser();
                    var factory = new QualificationNotificationMailFactory();
                    var placeholdersCombiner = new MessagePlaceholderCombiner<IQualificationNotificationContext>(context, factory, actionExecutingUser);
                    // The row's MailTemplateCodekey picks the template, and the qualification id
                    // is passed to the sender along with the context.
                    var mailSender = new CoordinatedMailSender(template, context, placeholdersCombiner, qualificationId);

                    var mailRecipient = new MailRecipient
                    {
                        LanguageId = userLanguageId,
                        UserId = userId
                    };
                    mailSender.SendEmail(mailRecipient, recipientUserId: userId);
                    // Marking happens only after SendEmail returns, so a send that throws leaves
                    // the notification open for this user. A row whose id fell back to 0 is sent
                    // but never marked.
                    if (userId > 0)
                    {
                        BOQualifications.UserQualificationNotificationHandled(userId, qualificationNotificationsId);
                    }
                }
                catch (Exception exc)
                {
                    // Per-user failures are logged as warnings, and the loop goes on with the next
                    // row.
                    log.Warn($"Could not send message {template} for mandator {mandator.Name} user: {userId}", exc);
                }
            }
        }

        /// <summary>
        /// Returns the notification ids due at jobStartedTime, or an empty list if the lookup
        /// throws, so Run then sends nothing for that mandator.
        /// </summary>
        private IEnumerable<Guid> GetMandatorQualificationNotifications(Guid mandatorId, string mandatorName, DateTime jobStartedTime)
        {
            var qualificationNotificationsIds = new List<Guid>();

            try
            {
                qualificationNotificationsIds = BOQualifications.GetQualificationNotificationsForMailing(mandatorId, jobStartedTime).ToList();
            }
            catch (Exception exc)
            {
                log.Warn($"Could not retreive current qualification notifications for sending for the mandator {mandatorName}", exc);
            }

            return qualificationNotificationsIds;
        }
    }
}
