/*
 * Sends year-end status reset alerts for each mandator whose StatusYearResetActive setting is on.
 * Run takes a reference time from the runtime parameter or the database clock and finds which
 * boundary before year end has been reached: first alert, second alert or year end. It then loads
 * the due user items and passes each row to HandleNotification, which mails the alert or, for a
 * reset alert, resets the item first. SendMail then records the notification as handled.
 */
using System;
using System.Linq;
using WELRODOR.Utils;
using Veldabex.BizObjects;
using log4net.Config;
using Veldabex.BizObjects.Configuration;
using System.Data;
using log4net;
using System.Reflection;
using Veldabex.BizObjects.YearStatusReset;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.DataAccess;
using Veldabex.Core.Enums;
using System.Net.Mail;


namespace Veldabex.Jobs.JobsLib
{
	public class YearStatusResetNotificationsJob : VeldabexJob
	{
		/// <summary>
		/// Hides the base class log field, so entries from this job are logged under this type.
		/// </summary>
		static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// If yearStatusReset-function for (/or a) mandato(r/s) is in progress/active
		/// 1. find (resetquery) users where ( status = educ||psrv && (isMandatory || isCurriculumMandatory) ) and \
		/// ( ( (a)when modification-/start/education date <= "endOfStatusYear - settings.YearResetFirstAlert" && \
		/// !yearStatusResetEventHandled(initial)) ||
		/// ( (b)when modification-/start/education date <= "endOfStatusYear - settings.YearResetSecondAlert"
		/// && firstAlertMailSent && !yearStatusResetEventHandled(firstalert))
		/// || ( (c)when modification-/start/education date <= "endOfStatusYear"
		/// && secondAlertMailSent && !yearStatusResetEventHandled(secondalert)))
		/// </summary>
		protected override void Run()
		{

			// A runtime parameter replaces the database clock, so a run can be replayed for a
			// chosen moment.
			var now = RunTime.HasValue ? RunTime.Value.DateTime : Database.GetDatabaseTime();

			// Midnight at the start of the year's last day, so any time on that day already counts
			// as year end.
			DateTime endOfStatusYear = new DateTime(now.Year, 12, 31);

			foreach (var mandator in Mandators.Where(m => new VeldabexSettings(m.GetSetting).AdminTool.DefaultValues.StatusYearResetActive))
			{
				// Errors are caught per mandator, so one failing mandator does not stop the loop
				// over the rest.
				try
				{
					DateTime runTime = endOfStatusYear;

					// Steps back from year end to the latest boundary that now has reached.
					// Example: with SecondAlertWeeks 2 and FirstAlertWeeks 4, a now ten days
					// before year end moves runTime 14 days back, and since now is past that, the
					// second-alert boundary stays.
					if (now < runTime)
						runTime = endOfStatusYear.AddDays(-7 * new VeldabexSettings(mandator.GetSetting).AdminTool.DefaultValues.YearResetStatusSecondAlertWeeks);//setting for timespan to last alert mail -> now= in two weeks, if yes runTime=runTime - 2weeks.

					// With the same settings, a now twenty days before year end moves runTime 28
					// days back, which now has passed.
					if (now < runTime)
						runTime = endOfStatusYear.AddDays(-7 * new VeldabexSettings(mandator.GetSetting).AdminTool.DefaultValues.YearResetStatusFirstAlertWeeks);//setting for timespan to first alert mail -> now= in four weeks, if yes runTime=runTime - 4weeks.

					if (now < runTime)
						continue;// nothing to do in timespan today: go back to mandator loop

					// Skips a boundary already covered by a successful run of this job; with a
					// runtime parameter the skip is never taken.
					if (BOJobs.WasJobSuccessfullyExecuted(GetType().FullName, runTime) && RunTime.HasValue == false)
						continue;

					DataTable users = YearStatusReset.GetUsersItemsForStatusReset(
														mandator.Id,
														new VeldabexSettings(mandator.GetSetting).AdminTool.DefaultValues.YearResetStatusFirstAlertWeeks,
														new VeldabexSettings(mandator.GetSetting).AdminTool.DefaultValues.YearResetStatusSecondAlertWeeks,
														RunTime);

					log.DebugFormat("Status year reset for mandator: {0} item counts:{1}", mandator.Name, users.Rows.Count);

					foreach (DataRow userItem in users.Rows)
					{
						// HandleNotification catches its own errors, so one bad row does not end
						// this mandator.
						HandleNotification(mandator, userItem);
					}

				}
				catch (Exception ex)
				{
					log.Error(string.Format("Caught exception while running YearStatusResetNotificationsJob -> processing Mandator '{0}'.", mandator.Name), ex);
				}

			}
		}

		/// <summary>
		/// Send said email notification depending on notificationType for the user active item.
		/// 1. Find associated notification event in usernotifications table.
		/// </summary>
		/// <param name="userItem"></param>
		private void HandleNotification(Mandator mandator, DataRow userItem)
		{
			// Declared outside the try so the catch can log whatever was read before a failure.
			int userId = 0;
			string userItemName = string.Empty;

			try
			{
				// Parsing db row data into required types.
				userId = (int)userItem["user_id"];
				// A cast throws on DBNull or a column of another type, and the catch below logs it
				// and skips only this row. A type value not listed in the switch sends nothing.
				UserNotificationType usernotificationtype = (UserNotificationType)userItem["notificationType"];
				ItemType itemType = (ItemType)userItem["itemType_id"];
				Guid itemId = (Guid)userItem["item_id"];
				userItemName = userItem["titleForLearners"].ToString();
				int lang_id = (int)userItem["language_id"];
				int educationTime = (int)userItem["educationTime"];
				Guid? actvTestSess_id = CommonHelper.GetGuidNullable(userItem["openTestSession_id"]);

				log.DebugFormat("Status year reset handle for user: {0} item:{1} id:{2} notificationType:{3}", userId, userItemName, itemId, usernotificationtype);

				switch (usernotificationtype)
				{
					case UserNotificationType.YearStatusResetFirstAlert:
						SendMail(mandator, userId, itemId, userItemName, lang_id, "EducationTime.ItemStatus.YearsEndReset.FirstAlert", usernotificationtype, educationTime);
						break;

					case UserNotificationType.YearStatusResetSecondAlert:
						SendMail(mandator, userId, itemId, userItemName, lang_id, "EducationTime.ItemStatus.YearsEndReset.SecondAlert", usernotificationtype, educationTime);

						break;

					case UserNotificationType.YearStatusResetResetAlert:
						// A failed reset throws, so the row is logged as failed, no mail goes out
						// and it is not marked handled.
						if (ResetItemStatus(mandator, actvTestSess_id, userId, itemId, itemType))
							SendMail(mandator, userId, itemId, userItemName, lang_id, "EducationTime.ItemStatus.YearsEndReset.ResetAlert", usernotificationtype, educationTime);
						else
							throw new Exception("ResetItemStatus failed");
						break;
				}
			}
			catch (Exception ex)
			{
				log.Error(string.Format("Item status reset processing failed for user {0}, item {1}, with reason: {2}", userId, userItemName, ex.Message), ex);
			}
		}

		/// <summary>
		/// Closes any open test session before resetting, then resets module-like item types with
		/// the mandator's script user as actor. Course requirements return false without logging,
		/// and other types log an error and return false.
		/// </summary>
		private bool ResetItemStatus(Mandator mandator, Guid? openTestSession_id, int userID, Guid itemId, ItemType itemType)
		{
			if (openTestSession_id != null)
				new DataLayerDb().CloseOpenTestSession(openTestSession_id.Value);

			switch (itemType)
			{
				case ItemType.eLearning:
				case ItemType.GDDerivedType:
				case ItemType.TestModule:
				case ItemType.ContextModule:
				case ItemType.ExpertGroup:
					BOExpiredItems.ExpireModuleItem(userID, itemId, BOExpiredItems.ExpirationAction.ResetItemStatusAndRemoveItemDocuments, false, mandator.ScriptUser.UserId, StatusChangeReasons.YearsEndReset);
					return true;

				case ItemType.CourseRequirement:
					return false;

				default:
					log.ErrorFormat("Received ResetItemStatus call for unsupported item type '{0}' with ID '{1}'", itemType, itemId);
					break;
			}

			return false;
		}

		private void SendMail(Mandator mandator, int userID, Guid itemId, string itemName, int language, string mailCodeKey, UserNotificationType notificationType, int educationTime)
		{
			YearStatusResetContext context = new YearStatusResetContext(itemName, itemId, mandator.Id, mandator.Name, userID, educationTime);
			var combiner = new MessagePlaceholderCombiner<IYearStatusResetContext>(context, new YearStatusResetMailFactory(), new ActionExecutingUser());
			CoordinatedMailSender mailSender = new CoordinatedMailSender(mailCodeKey, context, combiner, itemId);
			var recipient = new MailRecipient
			{
				LanguageId = language
			};
			mailSender.SendEmail(recipient, null, userID);

			// Same source as Run's reference time, so replayed runs record the override time.
			var notificationsExecutionTimes = RunTime.HasValue ? RunTime.Value.DateTime : Database.GetDatabaseTime();
			// Reached only when SendEmail returns without throwing, so a failed send leaves the
			// notification unhandled.
			BOModules.UserNotificationHandled(userID, itemId, notificationType, notificationsExecutionTimes);
		}
	}
}
