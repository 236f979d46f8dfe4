/*
 * Sends the scheduled training notification emails and applies automatic seat releases for every
 * mandator, or only for the one named in the job parameters. Run(string, int, ManualResetEvent)
 * parses "key=value;" parameters into Parameters, points Database at the connection string and
 * calls Run(). Run() prepares pull and push notifications per mandator and passes each one to
 * HandleTrainingNotifications. That method sends each pending notification row to a type-specific
 * handler and then records it through BOTraining.NotificationHandled. Most handlers end in
 * SendMail, which builds a TrainingNotificationContext and a CoordinatedMailSender.
 * ParseParameters must run before ParameterMandator is first read, because that property caches
 * its result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using Export.ParticipantList;
using log4net;
using WELRODOR.Utils;
using WELRODOR.Utils.Enumerations;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.Senders;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.BizObjects.Mail.MailTagProcessors;
using Veldabex.BizObjects.Mail.PlaceholderFormatters;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Export;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;
using Veldabex.Export;
using Veldabex.Web.UI;

namespace Veldabex.Jobs.JobsLib
{
   /// <summary>
   /// Portal job sending the training notification emails
   /// </summary>
   public class TrainingNotificationsEmailJob : IVeldabexJob, IDisposable
   {
      /// <summary>
      /// Job parameters filled by ParseParameters and read by ParameterMandator. Keys match
      /// regardless of case, and ParseParameters also lower-cases them before storing.
      /// </summary>
      protected Dictionary<string, string> Parameters = new Dictionary<string, string>(System.StringComparer.InvariantCultureIgnoreCase);

      /// <summary>
      /// Language id used for recipient-list mails and resource strings that are not tied to one
      /// user. Some handlers also use it as the fallback when a user row has no Language_ID.
      /// </summary>
      private const int LANG_DE = 1031;

      /// <summary>
      /// mandator parameter from job
      /// </summary>
      private bool _parameterMandatorChecked = false;
      /// <summary>
      /// Cache behind ParameterMandator. It stays null when no "mandator" parameter was given or
      /// when the value does not resolve to a mandator; the companion flag records that the lookup
      /// was done.
      /// </summary>
      private Mandator _parameterMandator = null;
      /// <summary>
      /// Mandator to run the scheduler for
      /// </summary>
      protected Mandator ParameterMandator
      {
         get
         {
            // The lookup runs once per job instance. Later reads return the cached value, even
            // when that value is null.
            if (!_parameterMandatorChecked)
            {
               // The flag is set before the lookup, so a name that does not resolve is not looked
               // up again on later reads. The property then stays null, and Run() treats that as
               // "process all mandators".
               _parameterMandatorChecked = true;
               if (Parameters.ContainsKey("mandator"))
               {
                  // The raw parameter value is turned into a mandator id. Guid.Empty counts as
                  // "not found" and leaves the cached mandator null.
                  Guid mandatorId = BOMandator.MandantId(Parameters["mandator"]);
                  if (mandatorId != Guid.Empty) _parameterMandator = BOMandator.GetMandator(mandatorId);
               }
            }
            return _parameterMandator;
         }
      }

      /// <summary>
      /// Application log instance
      /// </summary>
      private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      /// <summary>
      /// Job entry point. Logs the start, parses the parameter string, sets the database connection
      /// and runs all mandators, then logs the elapsed time. Any exception is logged and rethrown
      /// to the caller, so the host sees the job as failed.
      /// </summary>
      public void Run(string parameters, int processId, System.Threading.ManualResetEvent stopJob)
      {
         // Started before parsing and initialization, so the elapsed time logged at the end covers
         // the whole run.
         StopWatch stopWatch = new StopWatch();

         log.InfoFormat("Start processing training notifications at: {0}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));

         // Must come before Run(), because Run() reads ParameterMandator, which caches whatever
         // Parameters holds at its first read.
         ParseParameters(parameters);

         // The connection string currently configured on Database is handed to Initialize, which
         // sets it on Database again before any business-object call.
         string connectionStr = Database.SqlConnString;
         try
         {
            Initialize(processId, connectionStr);
            Run();
            log.InfoFormat("Finished processing training notifications at: {0}, after: {1}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), stopWatch.EndTick(""));
         }
         catch (Exception e)
         {
            // Per-mandator failures inside Run() are rethrown only after all mandators were
            // processed, so they land here as well.
            log.Error("Caught exception while executing job - job terminated", e);
            // A bare throw keeps the original stack trace for the host.
            throw;
         }
      }

      /// <summary>
      /// Splits on ';' and then on '='. For example, "Mandator = Main; x ;a=b=c" stores "mandator"
      /// -&gt; "Main" and drops "x" (one part) and "a=b=c" (three parts). Keys are trimmed and
      /// lower-cased, values are trimmed, and a repeated key keeps its last value. A null or empty
      /// string leaves Parameters unchanged.
      /// </summary>
      private void ParseParameters(string parameters)
      {
         if (!string.IsNullOrEmpty(parameters))
         {
            foreach (string s in parameters.Split(';'))
            {
               string[] split = s.Split('=');
               // Only pairs with exactly one '=' are accepted, so a value that itself contains '='
               // is silently ignored.
               if (split.Length == 2) Parameters[split[0].Trim().ToLower()] = split[1].Trim();
            }
         }
      }

      /// <summary>
      /// Sets the connection string used by Database for the rest of the run. The processId
      /// argument is accepted for the job interface.
      /// </summary>
      public void Initialize(int processId, string connectionString)
      {
         Database.SetSqlConnectionStringForTesting(connectionString);
      }

      /// <summary>
      /// Processes every selected mandator and returns true. If any mandator failed, it throws the
      /// last captured exception instead, after the remaining mandators have still been processed.
      /// </summary>
      public bool Run()
      {
         int total = 0;
         DataTable mandators = null;
         try
         {
            // Loads up to 10000 mandators, sorted by name, as a single page. The ref argument
            // receives the total count.
            mandators = BOMandator.Select(BOMandator.SortOrder.ByNameAscending, false, 1, 10000, ref total, false);
            // With a resolved parameter mandator, every row whose name differs (case-insensitive,
            // current culture) is marked deleted. The match is by name, not by id.
            if (ParameterMandator != null)
            {
               foreach (DataRow dr in mandators.AsEnumerable().Where(r => !r["name"].ToString().Equals(ParameterMandator.Name, StringComparison.CurrentCultureIgnoreCase)))
                  dr.Delete();
            }
            // AcceptChanges physically removes the rows marked deleted. Without it, the later Rows
            // loop would still visit deleted rows, and their fields cannot be read.
            mandators.AcceptChanges();
         }
         catch (TypeInitializationException e)
         {
            // To avoid the __debugger_static_constructor in stack trace
            throw new ApplicationException(e.InnerException.Message);
         }

         // Holds only the most recent failure. Each failing mandator overwrites the previous
         // capture, so earlier exceptions reach only the log.
         ExceptionDispatchInfo failure = null;
         try
         {
            // One iteration per remaining mandator row. Each row is wrapped in its own try, so one
            // mandator's error does not stop the others.
            foreach (DataRow dr in mandators.Rows)
            {
               try
               {
                  Guid mandatorId = (Guid)dr["id"];
                  // The row only supplies the id. The full Mandator object carries the
                  // notification settings (weeks, days, pull/push types) read below.
                  Mandator mandator = Veldabex.BizObjects.BOMandator.GetMandator(mandatorId);

                  log.DebugFormat("Using configuration of mandator {0}, BaseVeldabexUrl={1}",
                     mandator.Name, mandator.BaseVeldabexUrl);
                  log.DebugFormat("Mandator {0} has configurations: TrainingNotificationsPull={1}, TrainingNotificationsPush={2}",
                     dr["name"],
                     BOTraining.GetNotificationTypeStringList(mandator.TrainingNotificationsPull),
                     BOTraining.GetNotificationTypeStringList(mandator.TrainingNotificationsPush));

                  StopWatch sw = new StopWatch();
                  // Pull notifications are initialized, then push, both before either workflow is
                  // handled. This order holds for every mandator. Each initialization is timed and
                  // reported through EndTick with the log.
                  BOTraining.InitializeTrainingNotifications(mandatorId, BOTraining.WorkflowType.Pull, mandator.TrainingNotificationsPull, mandator.TrainingsMultiMandator);
                  sw.EndTick(log, "Initializing pull training notifications took: ", 3000);

                  sw = new StopWatch();
                  BOTraining.InitializeTrainingNotifications(mandatorId, BOTraining.WorkflowType.Push, mandator.TrainingNotificationsPush, mandator.TrainingsMultiMandator);
                  sw.EndTick(log, "Initializing push training notifications took: ", 3000);

                  // Pull rows are handled before push rows. Each call fetches its own set of
                  // pending notifications for the mandator.
                  HandleTrainingNotifications(mandator, BOTraining.WorkflowType.Pull);
                  HandleTrainingNotifications(mandator, BOTraining.WorkflowType.Push);
               }
               catch (Exception ex)
               {
                  // The exception text is logged immediately. The capture below keeps the stack
                  // for the rethrow at the end of Run().
                  log.Error("Error handling training notifications: " + ex);
                  failure = ExceptionDispatchInfo.Capture(ex);
               }
            }
            // This completion message is written even when some mandators failed.
            if (ParameterMandator != null)
               log.InfoFormat("Handling training notifications for mandator {0} completed", ParameterMandator.Name);
            else
               log.Info("Handling training notifications for all mandators completed");
         }
         finally
         {
            // The mandator table is disposed in finally, so it is released even if the loop throws
            // outside the per-mandator catch.
            if (mandators != null)
               mandators.Dispose();
         }

         // a mandator whose notifications failed fails the job, after the other mandators had theirs
         failure?.Throw();
         // Reached only when no mandator failed.
         return true;
      }

      /// <summary>
      /// Fetches the pending notification rows for one mandator and workflow, then acts on each row
      /// by notification type. Most branches mark the row handled right after the handler returns.
      /// FeedbackCompletedPerMandator and TrainingStartReminder are not marked here; the
      /// per-mandator feedback handler records its own state. HandledSchedulerChanges rows are
      /// collected and answered in one batch after the loop.
      /// </summary>
      private void HandleTrainingNotifications(Mandator mandator, BOTraining.WorkflowType workflowType)
      {
         // The mandator's timing settings (seat weeks, participant-list days, warning weeks and so
         // on) go to the database layer. That layer decides which notifications are due now.
         DataTable notifications = BOTraining.HandleTrainingNotifications(mandator.Id, workflowType,
            mandator.TrainingNotificationsSeatsWeeks, mandator.TrainingNotificationsParticipantsListDays, mandator.TrainingNotificationsAutoReleaseWarningWeeks,
            mandator.TrainingNotificationsBookedParticipantsWeeks, mandator.TrainingNotificationsTrainerInfoWeeks,
            mandator.TrainingNotificationsFeedbackReminder, mandator.TrainingNotificationsPreconditionsNotMetFirstWeeks, mandator.TrainingNotificationsPreconditionsNotMetLastWeeks, mandator.TrainingsRequireParticipationForPoll,
            new TrainingMailSettings(mandator.GetSetting).EventFeedbackStartDate);

         // Distinct training title ids from HandledSchedulerChanges rows. They are collected so
         // reserved users get one round of mails per run instead of one per training row.
         List<Guid> trainingTitles = new List<Guid>();

         foreach (DataRow r in notifications.Rows)
         {
            Guid trainingID = (Guid)r["training_id"];
            Guid trainingTitleId = (Guid)r["trainingTitle_id"];
            // Missing or null flags count as false. They only matter for TrainingStartReminder,
            // where they pick the mail template.
            bool isVirtual = CommonHelper.GetBool(r["isVirtual"], false);
            bool isMSTeams = CommonHelper.GetBool(r["isMsTeams"], false);
            bool isHybrid = CommonHelper.GetBool(r["isHybrid"], false);
            string title = r["title"].ToString();
            string titleLearners = r["titleForLearners"].ToString();
            DateTime trainingDate = Convert.ToDateTime(r["startDate"]);
            // Without an end date, the end defaults to 23:00 on the start day. For example, a
            // training starting at 09:30 on a given day gets 23:00 on that same day as its end.
            DateTime trainingEndDate = new DateTime(trainingDate.Year, trainingDate.Month, trainingDate.Day, 23, 0, 0);
            if (!r.IsNull("endDate"))
               trainingEndDate = Convert.ToDateTime(r["endDate"]);
            // The stored notification type id is cast straight to the enum. Values without a case
            // in the switch below are neither handled nor marked.
            BOTraining.NotificationType type = (BOTraining.NotificationType)Convert.ToInt32(r["notificationType_id"]);

            // Non-feedback notifications for trainings that have already started, judged by
            // database time, are dropped. The six feedback types are exempt, because they are sent
            // after the training has taken place.
            if (type != BOTraining.NotificationType.FeedbackExecute
               && type != BOTraining.NotificationType.FeedbackReminder
               && type != BOTraining.NotificationType.FeedbackCompleted
               && type != BOTraining.NotificationType.FeedbackCompletedPerMandator
               && type != BOTraining.NotificationType.EventFeedbackFirstReminder
               && type != BOTraining.NotificationType.EventFeedbackSubsequentReminder
               && Database.GetDatabaseTime() > trainingDate)
            {
               // The dropped notification is still recorded, with action No, so it is not returned
               // again on the next run.
               BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.No, mandator.TrainingsRequireParticipationForPoll);
               log.InfoFormat("Skipped notification for training {0}: {1} ({2}, {3})", title, type, trainingDate, trainingID);
               continue;
            }

            // Feedback reminders have an optional end limit in months, counted from the training
            // start.
            if (type == BOTraining.NotificationType.FeedbackReminder)
            {
               // A null value disables the limit, and reminders then continue until another branch
               // marks them handled.
               int? endFeedbackReminderMonths = CommonHelper.GetInt(r["endFeedbackReminderMonths"]);

               if (endFeedbackReminderMonths.HasValue)
               {
                  // Example: with 3 months, a training that started on day D is skipped from the
                  // first run after D plus 3 months in database time. Before that, the reminder is
                  // sent again on each run.
                  if (Database.GetDatabaseTime().AddMonths(-endFeedbackReminderMonths.Value) > trainingDate)
                  {
                     BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.No, mandator.TrainingsRequireParticipationForPoll);
                     log.InfoFormat("Skipped feedback reminder for training after 3 months {0}: {1} ({2}, {3})", title, type, trainingDate, trainingID);
                     continue;
                  }
               }
            }

            // Every branch passes the current mandator. Feedback branches pass the learner-facing
            // title, the others the internal title.
            switch (type)
            {
               // Auto-invite sends invitations to users who have not booked yet, then marks the
               // notification with action Yes.
               case BOTraining.NotificationType.AutoInvite:
                  HandleAutoInvite(mandator, trainingID, title, trainingDate, trainingEndDate);
                  BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.Yes, mandator.TrainingsRequireParticipationForPoll);
                  break;
               // Seat-related notifications and the list and test notifications below are marked
               // with YesNotContinuously after their handler runs.
               case BOTraining.NotificationType.Seats:
                  HandleSeatsHost(mandator, trainingID, title, trainingDate, trainingEndDate);
                  BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
                  break;
               case BOTraining.NotificationType.RemainingSeatsOpen:
                  HandleRemainingSeatsOpen(mandator, trainingID, title, trainingDate, trainingEndDate);
                  BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
                  break;
               case BOTraining.NotificationType.AutoReleaseWarning:
                  HandleAutoReleaseWarning(mandator, trainingID, title, trainingDate, trainingEndDate);
                  BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
                  break;
               case BOTraining.NotificationType.AutoRelease:
                  HandleAutoRelease(mandator, trainingID, title, trainingDate, trainingEndDate);
                  BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
                  break;
               case BOTraining.NotificationType.ParticipantsList:
                  HandlePlainParticipantsList(mandator, trainingID, title, trainingDate, trainingEndDate);
                  BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
                  break;
               case BOTraining.NotificationType.TestStatusParticipants:
                  HandleTestStatusParticipants(mandator, trainingID, title, trainingDate, trainingEndDate);
                  BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
                  break;
               case BOTraining.NotificationType.TestStatusParticipantsForTrainer:
                  HandleTestStatusParticipantsForTrainer(mandator, trainingID, title, trainingDate, trainingEndDate);
                  BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
                  break;
               case BOTraining.NotificationType.FeedbackExecute:
                  HandleFeedbackExecute(mandator, trainingID, titleLearners, trainingDate, trainingEndDate);
                  BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
                  break;
               // The feedback reminder uses action Yes. It is also closed from the
               // FeedbackCompleted branch once all feedback is in.
               case BOTraining.NotificationType.FeedbackReminder:
                  HandleFeedbackReminder(mandator, trainingID, titleLearners, trainingDate, trainingEndDate);
                  BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.Yes, mandator.TrainingsRequireParticipationForPoll);
                  break;
               // Not marked here. HandleFeedbackCompletedPerMandator records per-mandator
               // completion itself, or marks the training's ExecuteCompleted when no polls exist.
               case BOTraining.NotificationType.FeedbackCompletedPerMandator:
                  HandleFeedbackCompletedPerMandator(mandator, trainingID, titleLearners, trainingDate, trainingEndDate);
                  break;
               // The handler marks ExecuteCompleted itself. Its true result tells this branch to
               // close the FeedbackReminder notification as well, so reminders stop once feedback
               // is complete.
               case BOTraining.NotificationType.FeedbackCompleted:
                  // If the handler returns false, nothing is marked, and the row is evaluated
                  // again on the next run.
                  if (HandleFeedbackCompleted(mandator, trainingTitleId, trainingID, titleLearners, trainingDate, trainingEndDate))
                     BOTraining.NotificationHandled(trainingID, BOTraining.NotificationType.FeedbackReminder, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
                  break;
               // Both the first and the last precondition reminder send the same mail. The mark
               // uses the actual type, so each is recorded on its own.
               case BOTraining.NotificationType.PreconditionsNotMetFirst:
               case BOTraining.NotificationType.PreconditionsNotMetLast:
                  PreconditionsNotMetReminder(mandator, trainingID, title, trainingDate, trainingEndDate);
                  BOTraining.NotificationHandled(trainingID, type, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
                  break;
               // The three flags choose between the virtual, MS-Teams and plain reminder
               // templates. This branch does not mark the notification handled.
               case BOTraining.NotificationType.TrainingStartReminder:
                  HandleTrainingStartNotifications(mandator, trainingID, titleLearners, trainingDate, trainingEndDate, isVirtual, isMSTeams, isHybrid);
                  break;
               // The title id is stored once. The reserved-user mail for it is sent after all rows
               // are processed.
               case BOTraining.NotificationType.HandledSchedulerChanges:
                  if (!trainingTitles.Contains(trainingTitleId))
                     trainingTitles.Add(trainingTitleId);
                  BOTraining.NotificationHandled(trainingID, BOTraining.NotificationType.HandledSchedulerChanges, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
                  break;
               // Subsequent event feedback reminders are marked with action Yes after each send.
               case BOTraining.NotificationType.EventFeedbackSubsequentReminder:
                  HandleEventFeedbackReminder(mandator, trainingID, titleLearners, trainingDate, trainingEndDate, false);
                  BOTraining.NotificationHandled(trainingID, BOTraining.NotificationType.EventFeedbackSubsequentReminder, BOTraining.NotificationAction.Yes, mandator.TrainingsRequireParticipationForPoll);
                  break;
               // The first event feedback reminder is sent, and then marked handled only once its
               // reminding window has ended.
               case BOTraining.NotificationType.EventFeedbackFirstReminder:
                  HandleEventFeedbackReminder(mandator, trainingID, titleLearners, trainingDate, trainingEndDate, true);

                  // stop repeating after 3 Months
                  if (!r.IsNull("eventFeedbackEndMonths"))
                  {
                     // A null start offset counts as 0 weeks, so the window then starts at the
                     // training end.
                     int eventFeedbackStartWeeks = CommonHelper.GetInt(r["eventFeedbackStartWeeks"], 0);
                     // Example: with an end on day D and 2 start weeks, the feedback window starts
                     // at D plus 14 days.
                     DateTime eventFeedbackStartDate = trainingEndDate.AddDays(eventFeedbackStartWeeks * 7);

                     int? eventFeedbackMonths = CommonHelper.GetInt(r["eventFeedbackEndMonths"]);
                     if (eventFeedbackMonths.HasValue && eventFeedbackMonths.Value > 0)
                     {
                        // Continuing the example: with 3 end months, reminding stops at D plus 14
                        // days plus 3 months. A null or non-positive month value never stops it
                        // from this branch.
                        DateTime dateToStopReminding = eventFeedbackStartDate.AddMonths(eventFeedbackMonths.Value);
                        // The mail for this run has already been sent above, so the final reminder
                        // still goes out on the run that closes the notification.
                        if (Database.GetDatabaseTime() > dateToStopReminding)
                        {
                           BOTraining.NotificationHandled(trainingID, BOTraining.NotificationType.EventFeedbackFirstReminder, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
                        }
                     }
                  }
                  break;
            }
         }
         // Runs only when at least one HandledSchedulerChanges row was seen in this pass.
         if (trainingTitles.Count > 0)
            HandleTrainingTitleReservedUserNotifications(mandator, trainingTitles);
      }

      /// <summary>
      /// Invites every user who has not booked the training through a Release action run as the
      /// mandator's script user. The action gets file attachments from annotations, an expectations
      /// workbook for pull trainings, and participant and overnight lists.
      /// </summary>
      private void HandleAutoInvite(Mandator mandator, Guid trainingId, string title, DateTime startDate, DateTime endDate)
      {
         // The script user is the executing user for the user list query and for the training
         // action. It also supplies the resource strings used in the expectations file name.
         AppUser executingUser = mandator.ScriptUser;

         int tmp = 0;
         // Only NotBooked users, with all other filters open. Page 1 with int.MaxValue as page
         // size returns every matching row in one call.
         DataTable trainingEventUserList = BOTraining.GetTrainingEventUserList(executingUser, mandator.Id, mandator.TrainingsMultiMandator, trainingId, null, null, BOTraining.EmailFilterValues.All,
            BOTraining.BookingFilterValues.NotBooked, null, null,
            BOTraining.PreconditionFilterValues.All, BOTraining.AttendanceFilterValues.AnyRole, BOTraining.CreditpointsFilterValues.All,
            BOTraining.CertificateFilterValues.All, BOTraining.ExpectationFilterValues.All, YesNo.undefined, true,
            null, null, null, null, 0, 1, int.MaxValue, ref tmp);

         // No unbooked users means no invitation and no attachment files are created.
         if (trainingEventUserList.Rows.Count == 0) return;

         // The dictionary key is the user id, and a null user_id becomes 0. Add throws if the same
         // id appears twice in the list.
         Dictionary<int, Guid?> invitedUsers = new Dictionary<int, Guid?>();
         //when we do an autoinvite we do not want to create a personal link -> UserInfo maping is set to Guid.Empty
         foreach (DataRow row in trainingEventUserList.Rows)
            invitedUsers.Add(CommonHelper.GetInt(row["user_id"], 0), Guid.Empty);

         // The training row feeds the action, and its title id leads to the title row that holds
         // the workflow type.
         DataRow trainingRow = BOTraining.Select(mandator.Id, trainingId);

         Guid titleId = (Guid)trainingRow["trainingTitle_id"];
         DataRow titleRow = BOTraining.SelectTitle(titleId);
         // The workflow comes from the title row, not from the training row.
         BOTraining.WorkflowType workflowType = (BOTraining.WorkflowType)titleRow["workflow"];
         BOTrainingAction autoInviteAction = new BOTrainingAction(mandator,
            executingUser,
            BOTrainingAction.ActionType.Release,
            invitedUsers,
            new BOTrainingAction.Training(trainingRow, workflowType),
            true, true, false, false);
         // Links in the invitation use BaseVeldabexUrl, or BaseExternalUrl when that is empty.
         autoInviteAction.UrlRoot = string.IsNullOrEmpty(mandator.BaseVeldabexUrl) ? mandator.BaseExternalUrl : mandator.BaseVeldabexUrl;
         // A trailing slash is appended when missing, so relative paths can be concatenated. An
         // empty root stays empty.
         if (!string.IsNullOrEmpty(autoInviteAction.UrlRoot) && !autoInviteAction.UrlRoot.EndsWith("/"))
            autoInviteAction.UrlRoot += "/";

         // Annotations of the training and of its title are merged into one table, so attachments
         // defined on either level go out with the invitation.
         DataTable userAnnotations = BOAnnotations.GetAnnotations(mandator, trainingId, null, null);
         userAnnotations.Merge(BOAnnotations.GetAnnotations(mandator, titleId, null, null));
         foreach (DataRow annotation in userAnnotations.Rows)
         {
            // Only MAIL_ATTACHMENT annotations with a non-empty file id are used.
            if ((int)annotation["annotationType_id"] == (int)BOAnnotations.AnnotationType.MAIL_ATTACHMENT)
            {
               Guid fileId = CommonHelper.GetGuid(annotation["file_id"]);
               if (fileId != Guid.Empty)
               {
                  autoInviteAction.AttachmentFileIDs.Add(fileId);
                  DataRow fileRow = BOFiles.SelectFile(fileId);
                  // The name is added only when the file row exists and has a filename. The id
                  // list and the name list can therefore differ in length.
                  if (fileRow != null && fileRow["filename"] != DBNull.Value)
                     autoInviteAction.AttachmentFileNames.Add(fileRow["filename"].ToString());
               }
            }
         }
         // The expectations workbook is produced only for trainings whose title uses the pull
         // workflow.
         if (workflowType == BOTraining.WorkflowType.Pull)
         {
            string expectationsAppendix = "";
            // Also returns, through the ref argument, the appendix text that becomes the
            // workbook's header table.
            DataTable expectationsForExport = BOTrainingAction.CreateExpectationsList(executingUser, trainingId, 
               trainingRow, ref expectationsAppendix);
            // The user_id column is removed so it does not appear in the exported workbook.
            if (expectationsForExport.Columns.Contains("user_id"))
               expectationsForExport.Columns.Remove(expectationsForExport.Columns["user_id"]);
            // An empty expectations table produces no attachment.
            if (workflowType == BOTraining.WorkflowType.Pull && expectationsForExport != null && expectationsForExport.Rows.Count > 0)
            {
               // A one-row, one-column table carrying the appendix text. It is passed to LoadData
               // together with the expectations table.
               DataTable dt = new DataTable();
               dt.Columns.Add(new DataColumn("text", typeof(string)));
               DataRow dr = dt.NewRow();
               dr["text"] = expectationsAppendix;
               dt.Rows.Add(dr);
               // Built over an in-memory stream. The file name is a localized resource string plus
               // ".xls".
               ExcelFileHandler excelFileHandler = new ExcelFileHandler(new System.IO.MemoryStream());
               excelFileHandler.FileName = executingUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.ParticipantExpectations") + ".xls";
               excelFileHandler.LoadData(dt, expectationsForExport, excelFileHandler.DataStream);
               // GetFileID stores the workbook for the mandator and script user and returns the id
               // the action attaches.
               autoInviteAction.AttachmentFileIDExpectationsList = excelFileHandler.GetFileID(mandator.Id, executingUser.UserId);
            }
         }

         // These two lists are built for every auto-invite. The participant list id is null when
         // the training has no participants.
         autoInviteAction.AttachmentFileIDParticipantsList = CreatePlainParticipantList(mandator, trainingId);
         autoInviteAction.AttachmentFileIDOvernighList = CreateOvernightListForMail(mandator, trainingId);
         // Runs the release action, which uses the invited users and every attachment set above.
         autoInviteAction.ExecuteAction();
      }

      /// <summary>
      /// Sends one summary mail to the mandator's recipients. It has a line for each mandator or
      /// organisation unit that has seats, bookings or a parent allotment; when an overall seat
      /// limit exists, every row qualifies.
      /// </summary>
      private void HandleSeatsHost(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         // One row per mandator or organisation unit. A row with an empty mandator_id carries the
         // training's overall seat count.
         DataTable mandatorsSeatCount = BOTraining.SelectSeatCounts(null, null, trainingID, false, mandator.TrainingsMultiMandator);
         // 0 when no overall-size row exists, and callers then use per-row counts.
         int totalSeats = GetTotalSeatCount(mandatorsSeatCount);
         // Field<int> requires a non-null value in every row, including the overall-size row,
         // which is part of this sum.
         int totalBookedSeats = mandatorsSeatCount.AsEnumerable().Sum(m => m.Field<int>("bookedSeatsMandator"));

         StringBuilder mailContent = new StringBuilder();
         // Builds the mail body text, one entry per qualifying row.
         foreach (DataRow row in mandatorsSeatCount.Rows)
         {
            // The overall-size row is not listed as a mandator.
            if (CommonHelper.GetGuid(row["mandator_id"]) == Guid.Empty)
               continue;

            int seatCount = CommonHelper.GetInt(row["seatCount"], 0);
            int bookedSeatsMandator = CommonHelper.GetInt(row["bookedSeatsMandator"], 0);
            int parentOuSeatCount = CommonHelper.GetInt(row["parentOuSeatCount"], 0);

            // When an overall limit exists, every mandator row is listed, even one with no seats
            // or bookings of its own.
            if (seatCount > 0 || bookedSeatsMandator > 0 || parentOuSeatCount > 0 || totalSeats > 0)
            {
               // The label is the mandator name alone when the row's mandator_id equals its
               // organisation unit id. Otherwise it is "Mandator\Unit".
               mailContent.AppendFormat("{0}\n{1}",
                  CreateMandatorString(mandator,
                  CommonHelper.GetGuid(row["mandator_id"]) == CommonHelper.GetGuid(row["organisationUnit_id"]) ?
                     row["mandatorName"].ToString() :
                     String.Format("{0}\\{1}", row["mandatorName"], row["OrganisationUnitName"])),
                  CreateSeatsString(mandator, row, totalSeats, totalBookedSeats));
            }
         }

         // The assembled text fills the "mandatorsSeats" placeholder. The seat weeks setting is
         // passed as weekCount.
         SendMailToReceipients(mandator, "Jobs.ProcessTrainingNotifications.SeatsHost", LANG_DE,
            trainingID, title, startDate, endDate, "mandatorsSeats", mailContent.ToString(), mandator.TrainingNotificationsSeatsWeeks.ToString());
      }

      /// <summary>
      /// Mails each mandator or unit that still has free seats, using the remaining-seats template
      /// and the seat weeks setting.
      /// </summary>
      private void HandleRemainingSeatsOpen(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         HandleMailMessageForOpenSeats("Jobs.ProcessTrainingNotifications.RemainingSeatsOpen", mandator, trainingID, title, startDate, endDate, mandator.TrainingNotificationsSeatsWeeks.ToString());
      }

      /// <summary>
      /// Same as the open-seats mail, but with the auto-release warning template and the warning
      /// weeks setting.
      /// </summary>
      private void HandleAutoReleaseWarning(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         HandleMailMessageForOpenSeats("Jobs.ProcessTrainingNotifications.AutoReleaseWarning", mandator, trainingID, title, startDate, endDate, mandator.TrainingNotificationsAutoReleaseWarningWeeks.ToString());
      }

      /// <summary>
      /// Sends one mail per qualifying mandator or organisation unit row. The mail goes to the
      /// recipients of that row's mandator, not to the mandator whose notifications are being
      /// processed.
      /// </summary>
      private void HandleMailMessageForOpenSeats(string mailKey, Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate, string weekCount)
      {
         // Same seat counts as in HandleSeatsHost, including multi-mandator rows when the mandator
         // allows them.
         DataTable mandatorsSeatCount = BOTraining.SelectSeatCounts(null, null, trainingID, false, mandator.TrainingsMultiMandator);
         int totalSeats = GetTotalSeatCount(mandatorsSeatCount);
         int totalBookedSeats = mandatorsSeatCount.AsEnumerable().Sum(m => m.Field<int>("bookedSeatsMandator"));

         foreach (DataRow row in mandatorsSeatCount.Rows)
         {
            // The overall-size row is skipped here too.
            if (CommonHelper.GetGuid(row["mandator_id"]) == Guid.Empty)
               continue;

            int seatCount = Convert.ToInt32(row["seatCount"]);
            int bookedSeatsMandator = Convert.ToInt32(row["bookedSeatsMandator"]);
            int parentOuSeatCount = CommonHelper.GetInt(row["parentOuSeatCount"], 0);
            int parentOuBookedSeatCount = CommonHelper.GetInt(row["parentOuBookedSeatCount"], 0);
            // With an overall limit, every row sees the training's total free seats. Otherwise a
            // row without its own seats uses its parent unit's free seats. Example: no limit, 10
            // own seats, 4 booked gives 6. No own seats, parent 8 with 8 booked gives 0.
            int availableSeatsOnLevel = (totalSeats > 0) ? totalSeats - totalBookedSeats
               : ((seatCount == 0) ? parentOuSeatCount - parentOuBookedSeatCount : seatCount - bookedSeatsMandator);

            // Rows with no free seats at their level get no mail.
            if (availableSeatsOnLevel > 0)
            {
               string mailContent = CreateSeatsString(mandator, row, totalSeats, totalBookedSeats);
               // The DataRow overload reloads the mandator from the row's mandator_id.
               SendMailToReceipients(row, mailKey, LANG_DE,
                  trainingID, title, startDate, endDate, "mandatorsSeatsDetails", mailContent, weekCount);
            }
         }
      }

      /// <summary>
      /// Wraps the given mandator or unit label in the mandator-string resource template, in the
      /// LANG_DE language.
      /// </summary>
      private string CreateMandatorString(Mandator mandator, string mandatorName)
      {
         return mandator.ResourceStringFormat(LANG_DE, "MailTemplate.AdminTool.Placeholder.Content.MandatorString", mandatorName);
      }

      /// <summary>
      /// Formats capacity, booked and free seats for one row. Values taken from the overall limit
      /// or from the parent unit are shown in parentheses, and the row's own values are shown
      /// plain. The booked figure is always the row's own.
      /// </summary>
      private string CreateSeatsString(Mandator mandator, DataRow trainingSeatCountRow, int totalSeats, int totalBookedSeats)
      {
         int seats = CommonHelper.GetInt(trainingSeatCountRow["seatCount"], 0);
         int bookedSeats = CommonHelper.GetInt(trainingSeatCountRow["bookedSeatsMandator"], 0);
         int parentSeats = CommonHelper.GetInt(trainingSeatCountRow["parentOuSeatCount"], 0);
         int parentBookedSeats = CommonHelper.GetInt(trainingSeatCountRow["parentOuBookedSeatCount"], 0);
         string seatCount = string.Empty;
         string seatCountFree = string.Empty;
         // Example: an overall limit of 20 with 15 booked in total gives "(20)" and "(5)",
         // whatever the row's own counts are.
         if (totalSeats > 0)
         {
            seatCount = string.Format("({0})", totalSeats);
         }
         else
         {
            // Without an overall limit, a row with 0 own seats shows its parent's capacity, for
            // example "(12)". A row with 7 own seats shows "7".
            seatCount = seats == 0 ? string.Format("({0})", parentSeats) : seats.ToString();
         }
         if (totalSeats > 0)
         {
            seatCountFree = string.Format("({0})", totalSeats - totalBookedSeats);
         }
         else
         {
            // Continuing the example: a parent of 12 with 5 booked shows "(7)", and 7 own seats
            // with 3 booked shows "4".
            seatCountFree = seats == 0 ? string.Format("({0})", parentSeats - parentBookedSeats) : (seats - bookedSeats).ToString();
         }
         // The three values fill the details resource template in the order capacity, booked,
         // free.
         return mandator.ResourceStringFormat(LANG_DE, "MailTemplate.AdminTool.Placeholder.Content.MandatorsSeatsDetails", seatCount, bookedSeats, seatCountFree);
      }

      /// <summary>
      /// Makes unbooked seats available again. For each mandator or unit row, seats not taken at
      /// parent level are recorded as released. No mail is sent.
      /// </summary>
      private void HandleAutoRelease(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         // Multi-mandator rows are not requested here, unlike the open-seats mails.
         DataTable mandatorsSeatCount = BOTraining.SelectSeatCounts(null, null, trainingID, false, false);

         foreach (DataRow row in mandatorsSeatCount.Rows)
         {
            int seatCount = Convert.ToInt32(row["seatCount"]);
            int parentOuBookedSeatCount = Convert.ToInt32(row["parentOuBookedSeatCount"]);
            // Example: 10 seats with 6 booked at parent level gives 4 released seats. Zero or
            // negative results change nothing.
            int releasedSeats = seatCount - parentOuBookedSeatCount;

            Guid mandatorId = CommonHelper.GetGuid(row["mandator_id"]);
            Guid orgUnitId = CommonHelper.GetGuid(row["organisationUnit_id"]);
            if (releasedSeats > 0)
            {
               // Rows whose mandator_id equals their unit id belong to the mandator itself. Other
               // rows record the release on the organisation unit.
               if (mandatorId == orgUnitId)
                  BOTraining.SetTrainingMandatorReleasedSeats(trainingID, mandatorId, releasedSeats);
               else
                  BOTraining.SetTrainingOrgUnitReleasedSeats(trainingID, orgUnitId, releasedSeats);
            }
         }
      }

      /// <summary>
      /// Returns the overall seat count of a training from the row with an empty mandator_id.
      /// </summary>
      private int GetTotalSeatCount(DataTable mandatorsSeatCount)
      {
         // SingleOrDefault throws if more than one overall-size row exists.
         DataRow size = mandatorsSeatCount.AsEnumerable().Where(r => CommonHelper.GetGuid(r["mandator_id"]) == Guid.Empty).SingleOrDefault();
         // A missing row, or a null seatCount, gives 0. Callers read 0 as "no overall limit".
         if (size != null)
            return CommonHelper.GetInt(size["seatCount"], 0);
         return 0;
      }

      /// <summary>
      /// For a single-mandator setup, the test status mail goes to the current mandator only. For
      /// multi-mandator trainings, each mandator listed in the seat counts gets its own mail with
      /// its own participants.
      /// </summary>
      private void HandleTestStatusParticipants(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         if (!mandator.TrainingsMultiMandator)
         {
            HandleTestStatusParticipantsForMandator(mandator, trainingID, title, startDate, endDate);
         }
         else
         {
            // Seat count rows are used here only as the list of mandators taking part in the
            // training.
            DataTable mandatorsSeatCount = BOTraining.SelectSeatCounts(null, null, trainingID, false, false);
            foreach (DataRow row in mandatorsSeatCount.Rows)
            {
               // Each row's mandator is loaded separately, so its own recipients and resources are
               // used.
               Mandator m = BOMandator.GetMandator((Guid)row["mandator_id"]);
               HandleTestStatusParticipantsForMandator(m, trainingID, title, startDate, endDate);
            }
         }
      }

      /// <summary>
      /// Lists each participant's test outcome and mails the list to the mandator's recipients.
      /// Nothing is sent when the mandator has no such participants.
      /// </summary>
      private void HandleTestStatusParticipantsForMandator(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         // The false flag selects the per-participant list. The trainer variant passes true.
         DataTable participants = BOTraining.GetUsersForTrainingTestStatus(trainingID, mandator.Id, false, LANG_DE);
         
         if (participants.Rows.Count > 0)
         {
            string mailContent = CreateParticipantsString(mandator, participants, LANG_DE);
            SendMailToReceipients(mandator, "Jobs.ProcessTrainingNotifications.TestStatusParticipants", LANG_DE,
               trainingID, title, startDate, endDate, "usersTestStatusList", mailContent, "");
         }
      }

      /// <summary>
      /// Builds one HTML line per participant in the form "First Last: Test 'Title' status&lt;br
      /// /&gt;". Test states other than the three listed leave the status text empty.
      /// </summary>
      private string CreateParticipantsString(Mandator mandator, DataTable participants, int language)
      {
         StringBuilder sb = new StringBuilder();
         foreach (DataRow row in participants.Rows)
         {
            string testStatus = null;
            // The stored status id is cast to ProgressState, and the switch maps it to fixed
            // status texts.
            switch ((ProgressState)Convert.ToInt32(row["testStatus"]))
            {
               case ProgressState.notStarted: testStatus = "nicht durchgeführt"; break;
               case ProgressState.notPassed: testStatus = "nicht bestanden"; break;
               case ProgressState.passed: testStatus = "bestanden"; break;
            }
            sb.AppendFormat("{0} {1}: Test '{2}' {3}<br />\n", row["firstname"], row["lastname"], row["testTitle"], testStatus);
         }
         return sb.ToString();
      }

      /// <summary>
      /// Mails the plain participant list to the mandator's recipients. When the training has no
      /// participants the mail is still sent, without an attachment.
      /// </summary>
      private void HandlePlainParticipantsList(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         List<Guid> attachmentIDs = new List<Guid>();
         // Null when the participant table is empty.
         Guid? attachmentFileID = CreatePlainParticipantList(mandator, trainingID);
         if (attachmentFileID.HasValue)
            attachmentIDs.Add(attachmentFileID.Value);

         // sendToManyReceivers is true and no user id is given, so the mail goes to the template's
         // recipients rather than to one user.
         SendMail(true, mandator, null, "Jobs.ProcessTrainingNotifications.PlainParticipantsList", LANG_DE, trainingID, title, startDate, endDate, null, null, null, attachmentIDs);
      }

      /// <summary>
      /// Builds the participant list export for a training and returns the stored file id, or null
      /// when there are no participants. HandleAutoInvite reuses it.
      /// </summary>
      private Guid? CreatePlainParticipantList(Mandator mandator, Guid trainingID)
      {
         AppUser executingUser = mandator.ScriptUser;
         Guid? attachmentFileID = null;
         // The training row supplies the workflow, the export title fields and the tag.
         DataRow training = BOTraining.Select(mandator.Id, trainingID);
         BOTraining.WorkflowType workflowType = (BOTraining.WorkflowType)training["workflow"];
         // Participants sorted by name, in LANG_DE, built for the script user. The fixed flags
         // select which columns and filters BuildParticipantsList applies.
         DataTable t = BOTraining.BuildParticipantsList(executingUser.UserId, BOUser.SortSpec.NameAscending, mandator.Id, mandator, LANG_DE, trainingID, true, 
            true, null, true, null, true, null, workflowType, true);
         // Trainer names are joined with ", " into the info line below. An empty list leaves the
         // label with nothing after it.
         List<string> trainersList = BOTraining.BuildTrainersList(trainingID, null);

         // No file is created for an empty participant table.
         if (t.Rows.Count > 0)
         {
            // Title from the learner-facing training title and the start and end dates, formatted
            // for the script user.
            string exportTitle = mandator.ResourceStringFormat(LANG_DE, "AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Participants.Title",
                   training["titleForLearners"].ToString(),
                   executingUser.GetDateTimeString(training, "startDate", false),
                   executingUser.GetDateTimeString(training, "endDate", false));
            // The info text is the tag caption with the tag and a newline, followed by the
            // trainers caption and names. A null tag leaves only the caption before the trainers
            // part.
            string info = mandator.ResourceString(LANG_DE, "AdminTool.General.Caption.Tag2") + ": "
               + (training.IsNull("tag") ? string.Empty : training["tag"].ToString() + "\n")
               + mandator.ResourceString(LANG_DE, "AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Trainers.Label") + ": " + string.Join(", ", trainersList.ToArray());
            string exportFilePrefix = mandator.ResourceString(LANG_DE, "AdminTool.Inhalt.Trainings.UserList.ParticipantList");
            string logoBase64UrlEncoded = mandator.ResourceString(LANG_DE, "AdminTrainingEvent.ParticipantsList.Footer.ExportForMail");
            // The exporter type is chosen per mandator. It receives titles, info, the footer
            // resource and the participant table.
            var exporter = ParticipantListExportHelper.GetExporterForMandator(mandator, exportTitle, info, logoBase64UrlEncoded, exportFilePrefix, t);
            // Stores the export under the mandator and script user and returns its id.
            attachmentFileID = exporter.GetFileID(mandator.Id, executingUser.UserId);
         }
         // Null when the participant table was empty.
         return attachmentFileID;
      }

      /// <summary>
      /// Writes the overnight lists of a training's booked participants, and optionally of its
      /// trainers, to a CSV file and returns its id. Unlike the participant list, a file is
      /// produced even when nobody is booked.
      /// </summary>
      private Guid? CreateOvernightListForMail(Mandator mandator, Guid trainingId)
      {
         DataRow training = BOTraining.Select(mandator.Id, trainingId);
         Guid titleId = (Guid)training["trainingTitle_id"];
         DataRow title = BOTraining.SelectTitle(titleId);
         BOTraining.WorkflowType workflowType = (BOTraining.WorkflowType)title["workflow"];
         AppUser adminUser = mandator.ScriptUser;

         string filterValue, infoMessage;
         int totalParticipants = 0;

         // Only Booked users, all other filters open, all rows on one page. The total count is
         // returned by ref.
         DataTable participants = BOTraining.GetTrainingEventUserList(adminUser, mandator.Id, mandator.TrainingsMultiMandator, trainingId, null, null, BOTraining.EmailFilterValues.All,
               BOTraining.BookingFilterValues.Booked, null, null,
               BOTraining.PreconditionFilterValues.All, BOTraining.AttendanceFilterValues.AnyRole, BOTraining.CreditpointsFilterValues.All,
               BOTraining.CertificateFilterValues.All, BOTraining.ExpectationFilterValues.All, YesNo.undefined, true,
               null, null, null, null, 0, 1, Int32.MaxValue, ref totalParticipants);

         // Returns the overnight tables keyed by name, plus a filter text and an info message
         // through out parameters.
         var overnightLists = BOTrainingAction.CreateOvernightList(adminUser, trainingId, training, participants, out filterValue, out infoMessage);
         string fileName = adminUser.ResourceString("AdminURLs.AdminTrainingEventEditNights.ExportFile");
         Export.Exporter exporter = new Export.Exporter(adminUser);
         // Creates a uniquely named file from the localized base name with a ".csv" extension.
         exporter.CreateUniqueFile(fileName, ".csv");
         // Layout: filter value, blank, info message, blank, participants caption, blank, then the
         // participant table.
         exporter.WriteLine(filterValue);
         exporter.WriteLine("");
         exporter.WriteLine(infoMessage);
         exporter.WriteLine("");
         exporter.WriteLine(adminUser.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Participants.Label"));
         exporter.WriteLine("");
         // The participant table is read under its localized label, so that key must match the key
         // CreateOvernightList used.
         exporter.WriteDataTable(overnightLists[adminUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Participants.Label")], 0);
         // The trainer section is written only when the mandator shows trainers in overnight lists
         // and a non-empty "trainers" table exists.
         if (mandator.TrainingsShowTrainersInOvernightList && overnightLists.ContainsKey("trainers") && overnightLists["trainers"].Rows.Count > 0)
         {
            exporter.WriteLine("");
            exporter.WriteLine(adminUser.ResourceString("AdminTool.General.Lists.Caption.Trainers"));
            exporter.WriteLine("");
            exporter.WriteDataTable(overnightLists[adminUser.ResourceString("AdminTool.General.Lists.Caption.Trainers")], 0);
         }

         // Returns the id of the stored CSV file for use as a mail attachment.
         return exporter.GetFileID();
      }

      /// <summary>
      /// Sends trainers a per-test summary of how many participants passed, instead of the
      /// per-person list.
      /// </summary>
      private void HandleTestStatusParticipantsForTrainer(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         // The true flag selects the trainer-oriented participant query.
         DataTable participants = BOTraining.GetUsersForTrainingTestStatus(trainingID, mandator.Id, true, LANG_DE);

         if (participants.Rows.Count > 0)
         {
            // Sent to the mandator's recipient list through the "usersTestStatusSummary"
            // placeholder.
            string mailContent = CreateParticipantsSummaryString(mandator, participants, LANG_DE);
            SendMailToReceipients(mandator, "Jobs.ProcessTrainingNotifications.TestStatusParticipantsForTrainer", LANG_DE,
               trainingID, title, startDate, endDate, "usersTestStatusSummary", mailContent, "");
         }
      }

      /// <summary>
      /// Counts passes and totals per test title, keeping the order in which titles first appear.
      /// Example: rows A passed, A not passed, B passed give "1 von 2 ... 'A'" then "1 von 1 ...
      /// 'B'".
      /// </summary>
      private string CreateParticipantsSummaryString(Mandator mandator, DataTable participants, int language)
      {
         StringBuilder sb = new StringBuilder();
         Dictionary<string, int> passedCount = new Dictionary<string, int>();
         Dictionary<string, int> totalCount = new Dictionary<string, int>();
         List<string> tests = new List<string>();

         // Each participant row adds one to its test's total, and one to its passed count when the
         // status is passed.
         foreach (DataRow row in participants.Rows)
         {
            ProgressState testStatus = (ProgressState)Convert.ToInt32(row["testStatus"]);
            string testTitle = row["testTitle"].ToString();
            // The tests list keeps first-seen order. Both counters start at 0 the first time a
            // title appears.
            if (!tests.Contains(testTitle))
            {
               tests.Add(testTitle);
               passedCount[testTitle] = 0;
               totalCount[testTitle] = 0;
            }
            // Only ProgressState.passed counts as a pass. Not started and not passed both count
            // toward the total only.
            if(testStatus == ProgressState.passed)
               passedCount[testTitle]++;
            totalCount[testTitle]++;
         }

         // One HTML line per distinct test title.
         foreach (string testTitle in tests)
         {
            sb.AppendFormat("{0} von {1} Teilnehmern haben den Test '{2}' bestanden<br />\n", passedCount[testTitle], totalCount[testTitle], testTitle);
         }
         return sb.ToString();
      }

      /// <summary>
      /// Sends the feedback request to each participant who still has polls left, linking to the
      /// training info page of that participant's mandator.
      /// </summary>
      private void HandleFeedbackExecute(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         // The true flag and the FeedbackExecute type select which participants' feedback status
         // is returned.
         DataTable trainingUsersFeedbackStatus = BOTraining.GetTrainingUsersFeedbackStatus(trainingID, mandator.Id, true, BOTraining.NotificationType.FeedbackExecute, mandator.TrainingsRequireParticipationForPoll);
         foreach (DataRow row in trainingUsersFeedbackStatus.Rows)
         {
            // The parameter is overwritten per row, so the link, language fallback and mail use
            // the participant's own mandator.
            mandator = Veldabex.BizObjects.BOMandator.GetMandator((Guid)row["mandator_id"]);
            int pollsExecuted = Convert.ToInt32(row["pollsExecuted"]);
            int maxPolls = Convert.ToInt32(row["maxPolls"]);
            // A missing user language falls back to that mandator's default language.
            int language = CommonHelper.GetInt(row["Language_ID"], mandator.DefaultLanguageId);
            string instanceLink = Convert.ToString(row["instanceLink"]);
            // The link is built for every row, including rows that end up not being mailed.
            string feedbackTitle = GetFeedbackLink(mandator, trainingID, title, instanceLink);
            // Example: maxPolls 2 with 1 executed gets a mail, while 1 of 1 executed does not.
            if (maxPolls > pollsExecuted)
            {
               SendMail(false, mandator, (int)row["user_id"], "Jobs.ProcessTrainingNotifications.FeedbackExecute", language, trainingID, title, startDate, endDate, "feedbackURL", feedbackTitle, "");
            }
         }
      }

      /// <summary>
      /// Sends start reminders to participants using the template that fits the training type. For
      /// hybrid trainings, the template is chosen per participant from their attendance.
      /// </summary>
      private void HandleTrainingStartNotifications(Mandator mandator,
         Guid trainingID, string title, DateTime startDate, DateTime endDate, bool isVirtualTraining, bool isMSTeamsTraining, bool isHybridTraining)
      {
         // Virtual takes precedence over the isMSTeams flag, and anything else uses the plain
         // reminder. A hybrid training without either flag starts with the plain key.
         string mailCodeKey = (isVirtualTraining) ? "Jobs.ProcessTrainingNotifications.ParticipantVirtualTrainingReminder"
                              : (isMSTeamsTraining) ? "Jobs.ProcessTrainingNotifications.ParticipantMsTeamsTrainingReminder"
                                : "Jobs.ProcessTrainingNotifications.ParticipantTrainingReminder";

         // The chosen key and the two other reminder keys are passed to the participant query.
         DataTable participants = BOTraining.GetUsersForTrainingStartNotifications(trainingID, mandator.Id, mailCodeKey
            , "Jobs.ProcessTrainingNotifications.ParticipantMsTeamsTrainingReminder"
            , "Jobs.ProcessTrainingNotifications.ParticipantTrainingReminder");
         foreach (DataRow p in participants.Rows)
         {
            // Each participant's own mandator is loaded and replaces the parameter for the rest of
            // that iteration.
            mandator = Veldabex.BizObjects.BOMandator.GetMandator((Guid)p["mandator_id"]);
            int userId = CommonHelper.GetInt(p["intUserCn"], 0);
            // A missing user language falls back to LANG_DE here, not to the mandator default.
            int language = CommonHelper.GetInt(p["Language_ID"], LANG_DE);
                                                                        // Template of mail tp send
            string userMailCodeKey = mailCodeKey;
            // Only hybrid trainings switch templates per participant. Attendance values other than
            // 1 and 2, or a missing value (read as -1), keep the key chosen above.
            if (isHybridTraining)
            {
               if (CommonHelper.GetInt(p["attendance"], -1) == 2) // VIRTUAL = 2
                  userMailCodeKey = "Jobs.ProcessTrainingNotifications.ParticipantMsTeamsTrainingReminder";
               else if (CommonHelper.GetInt(p["attendance"], -1) == 1) //LOCAL = 1)
                  userMailCodeKey = "Jobs.ProcessTrainingNotifications.ParticipantTrainingReminder";
            }
            // Empty custom part and weekCount. SendMail may still set a date filter for the
            // virtual and MS-Teams reminder keys.
            SendMail(false, mandator, userId, userMailCodeKey, language, trainingID, title, startDate, endDate, string.Empty, string.Empty, string.Empty);
         }
      }

      /// <summary>
      /// Mails every active participant who has not met the training's preconditions, listing the
      /// failed ones. Participants who meet them get nothing.
      /// </summary>
      private void PreconditionsNotMetReminder(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         // Active users of the training in this mandator.
         var trainingUsers = BOTraining.GetUsersForTrainingActive(mandator.Id, trainingID);
         foreach (DataRow row in trainingUsers.Rows)
         {
            int userId = (int)row["user_id"];
            // Preconditions are checked per user, which queries once for each participant.
            if (!BOTrainingAction.HasMetPreconditions(trainingID, userId))
            {
               // The text of the failed preconditions fills the "preconditions" placeholder of the
               // mail.
               string preconditionsNotMet = BOTrainingAction.FillFailedPreconditions(mandator.Id, trainingID, userId);
               SendMail(false, mandator, (int)row["user_id"], "Jobs.ProcessTrainingNotifications.PreconditionsNotMet", LANG_DE,
                  trainingID, title, startDate, endDate, "preconditions", preconditionsNotMet, "");
            }
         }
      }

      /// <summary>
      /// Sends the first or a subsequent event feedback reminder to participants who have not
      /// answered any poll yet.
      /// </summary>
      private void HandleEventFeedbackReminder(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate, bool isFirstReminder)
      {
         BOTraining.NotificationType type = isFirstReminder ? BOTraining.NotificationType.EventFeedbackFirstReminder : BOTraining.NotificationType.EventFeedbackSubsequentReminder;
         // The status query is chosen by the same reminder type as the mail key.
         DataTable trainingUsersFeedbackStatus = BOTraining.GetTrainingUsersEventFeedbackStatus(trainingID, type);

         // These keys are also in SendMail's list of participant-targeted keys, which gives the
         // mail the training as source id.
         string mailKey =
            isFirstReminder ? "Training.EventFeedback.FirstReminder" : "Training.EventFeedback.SubsequentReminder";

         foreach (DataRow row in trainingUsersFeedbackStatus.Rows)
         {
            int pollsExecuted = CommonHelper.GetInt(row["pollsExecuted"], 0);

            // Anyone with at least one executed poll is skipped. A null count is read as 0, so
            // that participant is reminded.
            if (pollsExecuted != 0)
               continue;

            // The mandator is not reloaded per row here, so the current mandator's default
            // language is the fallback.
            int language = CommonHelper.GetInt(row["Language_ID"], mandator.DefaultLanguageId);

            SendMail(false, mandator, (int)row["user_id"],
               mailKey, language,
               trainingID, title, startDate, endDate, null, null, null);
         }
      }

      /// <summary>
      /// Same flow as HandleFeedbackExecute, with the reminder template and the
      /// ExecuteCompletedPerMandator status query. The mandator is reloaded per participant, and
      /// only participants with polls left are mailed.
      /// </summary>
      private void HandleFeedbackReminder(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         // The true flag and the ExecuteCompletedPerMandator type select which participants'
         // status rows are returned.
         DataTable trainingUsersFeedbackStatus = BOTraining.GetTrainingUsersFeedbackStatus(trainingID, mandator.Id, true, BOTraining.NotificationType.ExecuteCompletedPerMandator, mandator.TrainingsRequireParticipationForPoll);
         foreach (DataRow row in trainingUsersFeedbackStatus.Rows)
         {
            // The mandator parameter is replaced per row, as in the execute handler.
            mandator = Veldabex.BizObjects.BOMandator.GetMandator((Guid)row["mandator_id"]);
            int pollsExecuted = Convert.ToInt32(row["pollsExecuted"]);
            int maxPolls = Convert.ToInt32(row["maxPolls"]);
            int language = CommonHelper.GetInt(row["Language_ID"], mandator.DefaultLanguageId);
            string instanceLink = Convert.ToString(row["instanceLink"]);
            string feedbackTitle = GetFeedbackLink(mandator, trainingID, title, instanceLink);
            if (maxPolls > pollsExecuted)
            {
               SendMail(false, mandator, (int)row["user_id"], "Jobs.ProcessTrainingNotifications.FeedbackReminder", language, trainingID, title, startDate, endDate, "feedbackURL", feedbackTitle, "");
            }
         }
      }

      /// <summary>
      /// Builds an HTML anchor to the training info page. The shape is &lt;a
      /// href="BASE/Desktop.aspx?room=Curriculum&amp;subroom=TrainingInfo&amp;item_id=TRAINING&amp;mandator_id=MANDATOR&amp;type=N"&gt;TEXT&lt;/a&gt;.
      /// </summary>
      private static string GetFeedbackLink(Mandator mandator, Guid trainingID, string title, string instanceLink)
      {
         // The base URL is resolved from the mandator's host, protocol after login and base URL,
         // plus the participant's instance link. BaseExternalUrl is used when BaseVeldabexUrl is
         // empty.
         string baseUrl = BOLinks.GetLinkBaseUrl(mandator.Host, mandator.ProtocolAfterLogin,
            string.IsNullOrEmpty(mandator.BaseVeldabexUrl) ? mandator.BaseExternalUrl : mandator.BaseVeldabexUrl,
            instanceLink, null, mandator.IgnoreLinkHost);
         // The query string uses the inbox message type for trainings as an integer. The link text
         // is the feedback resource string with the title inserted at its first placeholder.
         return string.Format("<a href=\"{0}\">{1}</a>", baseUrl + "/" + string.Format("Desktop.aspx?room=Curriculum&subroom=TrainingInfo&item_id={0}&mandator_id={1}&type={2}", trainingID, mandator.Id, (int)BOInbox.InboxMessageType.Training), string.Format(mandator.ResourceString("AdminTool.Inhalt.Trainings.UserList.Mail.Body.PARTICIPATION.Feedback"), title));
      }

      /// <summary>
      /// Decides whether all feedback for a training is in, and notifies once it is. Returns true
      /// when the caller may close the feedback reminder. The per-trainer path is used whenever the
      /// template, or one of its organisation unit variants, contains the feedback result
      /// attachment placeholder.
      /// </summary>
      private bool HandleFeedbackCompleted(Mandator mandator, Guid trainingTitleId, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         // When the placeholder is present, the per-trainer result decides, and the summed counts
         // below are not evaluated.
         if (BOMailTemplates.DoesBaseTemplateOrOUVariantsContainsPlaceholder(mandator, "Jobs.ProcessTrainingNotifications.FeedbackCompleted", "attachmentFeedbackResult", null))
            return HandleFeedbackCompletedPerTrainer(mandator, trainingTitleId, trainingID, title, startDate, endDate);

         // Status rows for all participants of the training, across mandators, because of the true
         // flag.
         DataTable trainingUsersFeedbackStatus = BOTraining.GetTrainingUsersFeedbackStatus(trainingID, mandator.Id, true, BOTraining.NotificationType.ExecuteCompletedPerMandator, mandator.TrainingsRequireParticipationForPoll);
         int pollsExecuted = 0;
         int maxPolls = 0;
         foreach (DataRow row in trainingUsersFeedbackStatus.Rows)
         {
            pollsExecuted += Convert.ToInt32(row["pollsExecuted"]);
            maxPolls += Convert.ToInt32(row["maxPolls"]);
         }
         // Example: participants at 2/3 and 1/1 give 3 of 4, which returns false. Reaching 4 of 4
         // sends the mail. A total of 0 never takes this branch.
         if (pollsExecuted == maxPolls && maxPolls != 0)
         {
            SendMailToReceipients(mandator, "Jobs.ProcessTrainingNotifications.FeedbackCompleted", LANG_DE,
               trainingID, title, startDate, endDate, "");
            BOTraining.NotificationHandled(trainingID, BOTraining.NotificationType.ExecuteCompleted, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
            return true;
         }
         else if (maxPolls == 0 && !BOTraining.HasTrainerAssigned(trainingID))
         {
            // If no polls can be executed we no longer wait for polls to complete
            // Only if no trainers are assigned
            BOTraining.NotificationHandled(trainingID, BOTraining.NotificationType.ExecuteCompleted, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
            // With no polls possible and no trainer assigned, the notification is closed without
            // sending a mail.
            return true;
         }
         // Still waiting, including the case of zero polls with a trainer assigned. The row comes
         // back on the next run.
         return false;
      }

      /// <summary>
      /// Sends each trainer whose feedback has just become complete an aggregate feedback report as
      /// an attachment. Returns true once every trainer's feedback is complete. An empty trainer
      /// list counts as complete, because All is true for no items.
      /// </summary>
      private bool HandleFeedbackCompletedPerTrainer(Mandator mandator, Guid trainingTitleId, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         // Both the per-trainer marks and the final mark use ExecuteCompleted.
         BOTraining.NotificationType notificationType = BOTraining.NotificationType.ExecuteCompleted;

         // One entry per trainer, with completed and total feedback counts, language, email and an
         // optional user id.
         List<TrainerFeedbackData> trainersFeedbacks = BOTrainers.GetTrainingFeedbackStatusPerTrainer(trainingID, 
            mandator.Id, true, notificationType);

         // One parameters object serves all trainers. TrainerId and IsAggregate are set on it just
         // before each trainer's report generator is created and the mail is sent.
         TrainerFeedbackParameters parameters = new TrainerFeedbackParameters
         {
            RequestingUser = mandator.SystemUser,
            TrainingTitleId = trainingTitleId,
            TrainingEventId = trainingID
         };

         // A single database data layer is shared by every report generator in this loop.
         IDataLayer tasDataLayerDb = new DataLayerDb();

         foreach (TrainerFeedbackData trainerFeedbacks in trainersFeedbacks)
         {
            // A trainer is mailed only when new feedback arrived since the last notification and
            // all of that trainer's feedback is complete. This keeps the report from being sent
            // again on later runs.
            if (trainerFeedbacks.AnyCompletedSinceLastNotification && trainerFeedbacks.FeedbacksCompleted == trainerFeedbacks.TotalFeedbacks)
            {
               var mailKey = "Jobs.ProcessTrainingNotifications.FeedbackCompleted";

               // The aggregate flag is set again on every pass, though its value is always true.
               parameters.TrainerId = trainerFeedbacks.Id;
               parameters.IsAggregate = true;

               // The generator is built for the current trainer and produces the attachment.
               TrainerFeedbackReportGenerator generator = new TrainerFeedbackReportGenerator(parameters, tasDataLayerDb);

               // The training row is loaded again for each trainer, for the context's organizer
               // and training action.
               DataRow trainingRow = BOTraining.Select(mandator.Id, trainingID);

               var trainingAction = new BOTrainingAction.Training(trainingRow, BOTraining.WorkflowType.undefined);


               // Dates are formatted in the trainer's language, or in the mandator default when
               // the trainer has none.
               Localization mailContextLocalization = new Localization(trainerFeedbacks.LanguageId ?? mandator.DefaultLanguageId, mandator.ResourceString);

               // These two formats are required. An exception here aborts the handler and is
               // caught per mandator in Run().
               string startDateFormatted = WELRODOR.Utils.DateFormatting.DateRangeFormatter.FormatDateRange(startDate, null, mailContextLocalization.ShortDateTimeFormat);
               string endDateFormatted = WELRODOR.Utils.DateFormatting.DateRangeFormatter.FormatDateRange(endDate, null, mailContextLocalization.ShortDateTimeFormat);

               string startDateOnlyFormatted = String.Empty;
               string endDateOnlyFormatted = String.Empty;
               string dateRangeFormatted = String.Empty;
               string dateRange = String.Empty;
               // Date-only and range formats are optional. On failure they stay empty, a warning
               // is logged, and the mail is still sent.
               try
               {
                  startDateOnlyFormatted = WELRODOR.Utils.DateFormatting.DateRangeFormatter.FormatDateRange(startDate, null, mailContextLocalization.ShortDateOnlyFormat);
                  endDateOnlyFormatted = WELRODOR.Utils.DateFormatting.DateRangeFormatter.FormatDateRange(endDate, null, mailContextLocalization.ShortDateOnlyFormat);
                  var formatter = PlaceholderFormatterFactory.GetPlaceholderFormatter(MailPlaceholderFormatterTypes.DateTime, new ResourceStringFormat(mandator.ResourceStringFormat));
                  dateRangeFormatted = formatter.FormatPlaceholderValue(mailContextLocalization.LanguageId, startDate, endDate);
                  dateRange = WELRODOR.Utils.DateFormatting.DateRangeFormatter.FormatDateRange(
                     startDate, endDate, new Localization(mailContextLocalization.LanguageId, mandator.ResourceString).ShortDateTimeFormat);
               }
               catch (Exception e)
               {
                  log.Warn("Caught exception when trying to set place holder {startDateOnly}, {endDateOnly} or {dateRangeFormatted}", e);
               }

               // weekCount is empty and there is no date filter. The organizer id is passed only
               // when the training row has one.
               ITrainingNotificationContext context = new TrainingNotificationContext(title, startDateFormatted, endDateFormatted, startDateOnlyFormatted, endDateOnlyFormatted, dateRangeFormatted, string.Empty, trainingID, mandator.Id, mandator.SystemUser.UserId, null, trainingID, trainingRow.IsNull("organizer_id") ? default(Guid?) : (Guid)trainingRow["organizer_id"], trainingAction, dateRange);
               MessagePlaceholderCombiner<ITrainingNotificationContext> placeholderCombiner = new MessagePlaceholderCombiner<ITrainingNotificationContext>(
                  context, new TrainingNotificationMailFactory(), new ActionExecutingUser());

               // The trainer's email is passed to the sender directly, together with the training
               // id.
               CustomSubjectBodyMailSender mailSender = new CustomSubjectBodyMailSender(mailKey, context, placeholderCombiner, null, null, trainerFeedbacks.Email, null, trainingID);

               // The recipient is addressed by email. UserId becomes 0 for trainers without a user
               // account.
               MailRecipient recipient = new MailRecipient
               {
                  Email = trainerFeedbacks.Email,
                  UserId = trainerFeedbacks.VeldabexUserId ?? 0,
                  LanguageId = mailContextLocalization.LanguageId
               };

               var attachmentGenerator = new TrainingActionAttachmentFeedbackGenerator(generator);

               // The attachment generator turns the trainer report into the mail attachment.
               mailSender.SendEmail(recipient, null, null, null, null, attachmentGenerator);
               // Marked with action Yes after each trainer mail, so later notifications for
               // trainers still pending remain possible.
               BOTraining.NotificationHandled(trainingID, notificationType, BOTraining.NotificationAction.Yes, mandator.TrainingsRequireParticipationForPoll);
            }
         }
         // The final mark, YesNotContinuously, is written only when no trainer is still missing
         // feedback, whether or not a mail was sent in this run.
         if (trainersFeedbacks.All(fs => fs.FeedbacksCompleted == fs.TotalFeedbacks))
         {
            BOTraining.NotificationHandled(trainingID, notificationType, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
            return true;
         }
         // Some trainer still has open feedback, so the caller keeps the reminder open.
         return false;
      }

      /// <summary>
      /// For the current mandator only, notifies its recipients once all of its own participants'
      /// feedback is in, and records completion per mandator. With no polls and no trainer, the
      /// training's ExecuteCompleted is closed without a mail.
      /// </summary>
      private void HandleFeedbackCompletedPerMandator(Mandator mandator, Guid trainingID, string title, DateTime startDate, DateTime endDate)
      {
         // Seat count rows list the mandators and organisation units of the training. Only rows of
         // the current mandator are used.
         DataTable mandatorsSeatCount = BOTraining.SelectSeatCounts(null, null, trainingID, false, false);

         foreach (DataRow row in mandatorsSeatCount.Rows)
         {
            Guid mandatorID = CommonHelper.GetGuid(row["mandator_id"]);
            // Rows of other mandators are handled when their own mandator is processed.
            if (mandatorID != mandator.Id)
               continue;

            // The false flag limits the status to participants of this mandator.
            DataTable trainingUsersFeedbackStatus = BOTraining.GetTrainingUsersFeedbackStatus(trainingID, mandatorID, false, BOTraining.NotificationType.ExecuteCompletedPerMandator, mandator.TrainingsRequireParticipationForPoll);
            int pollsExecuted = 0;
            int maxPolls = 0;
            foreach (DataRow userRow in trainingUsersFeedbackStatus.Rows)
            {
               pollsExecuted += Convert.ToInt32(userRow["pollsExecuted"]);
               maxPolls += Convert.ToInt32(userRow["maxPolls"]);
            }
            // Example: 5 of 5 polls executed sends the mail. 0 of 0 falls through to the check
            // below.
            if (maxPolls > 0 && pollsExecuted == maxPolls)
            {
               SendMailToReceipients(row, "Jobs.ProcessTrainingNotifications.FeedbackCompletedPerMandator", LANG_DE,
                  trainingID, title, startDate, endDate, "");
               // Completion is recorded for this mandator only, so other mandators of the training
               // keep their own state.
               BOTraining.NotificationHandledMandator(trainingID, mandatorID, BOTraining.NotificationType.ExecuteCompletedPerMandator);
            }
            else if (maxPolls == 0 && !BOTraining.HasTrainerAssigned(trainingID))
            {
               // If no polls can be executed we no longer wait for polls to complete
               // Only if no trainers are assigned
               BOTraining.NotificationHandled(trainingID, BOTraining.NotificationType.ExecuteCompleted, BOTraining.NotificationAction.YesNotContinuously, mandator.TrainingsRequireParticipationForPoll);
            }
         }
      }

      /// <summary>
      /// Sends one mail per reserved-user row returned for the given training titles. Each mail
      /// carries the learner title in the "seminar" custom part.
      /// </summary>
      private void HandleTrainingTitleReservedUserNotifications(Mandator mandator, List<Guid> trainingTitles)
      {
         var mailKey = "Jobs.ProcessTrainingNotifications.ReservedUserNotification";

         // One query covers all titles collected during the pass.
         var users = BOTraining.GetUsersForTrainingTitleReservedUserNotifications(trainingTitles);

         foreach (DataRow row in users.Rows)
         {
            // A missing user id becomes 0. The id is passed to SendEmail below, while the
            // recipient object carries only the language.
            int userId = CommonHelper.GetInt(row["user_id"], 0);
            int language = CommonHelper.GetInt(row["Language_ID"], LANG_DE);
            string titleLearners = row["titleForLearners"].ToString();
            Guid titleId = CommonHelper.GetGuid(row["trainingTitle_id"]);
            string tag = row["tag"].ToString();

            // The learner title is exposed as the "seminar" part through the mail factory.
            KeyValuePair<string, string>? customPart = new KeyValuePair<string, string>("seminar", titleLearners);

            // The context is built per row from its title, tag and title id, with the mandator's
            // system user as sender.
            var context = new TrainingTitleNotificationContext(
               titleLearners,
               tag,
               titleId,
               mandator.Id,
               mandator.SystemUser.UserId);

            var factory = new TrainingTitleNotificationMailFactory(customPart, false, true);

            var placeholderCombiner = new MessagePlaceholderCombiner<ITrainingTitleNotificationContext>(context, factory, new ActionExecutingUser());

            // Unlike SendMail, no source id is passed here.
            var sender = new CoordinatedMailSender(mailKey, context, placeholderCombiner);

            var recipient = new MailRecipient
            {
               LanguageId = language
            };

            // The user id is given separately from the recipient. The recipient itself carries
            // only the language.
            sender.SendEmail(recipient, null, userId);
         }
      }

      /// <summary>
      /// Sends an email with the given mailcode to all recipients configured for the
      /// training-status urls of the given mandatorRow
      /// </summary>
      /// <param name="mandatorRow">datarow containing the given mandator</param>
      /// <param name="langSetKey">the code for the mail to be sent</param>
      /// <param name="language">the language key for the mail to be sent</param>
      /// <param name="trainingID">the guid of the training</param>
      /// <param name="trainingTitle">the title of the training</param>
      /// <param name="startDate">the current date of the training</param>
      /// <param name="endDate">the end date of the training</param>
      /// <param name="weekCount"></param>
      private void SendMailToReceipients(DataRow mandatorRow, string langSetKey, int language, Guid trainingID, string trainingTitle, DateTime startDate, DateTime endDate, string weekCount)
      {
         // Forwards with no custom part.
         SendMailToReceipients(mandatorRow, langSetKey, language, trainingID, trainingTitle, startDate, endDate, null, null, weekCount);
      }

      /// <summary>
      /// Sends an email with the given mailcode to all recipients configured for the
      /// training-status urls of the given mandatorRow
      /// </summary>
      /// <param name="mandatorRow">datarow containing the given mandator</param>
      /// <param name="langSetKey">the code for the mail to be sent</param>
      /// <param name="language">the language code for the template to be sent</param>
      /// <param name="trainingID">the guid of the training</param>
      /// <param name="trainingTitle">the title of the training</param>
      /// <param name="startDate">the current date of the training</param>
      /// <param name="endDate">the end date of the training</param>
      /// <param name="customPartName">the customTemplatePart to be used</param>
      /// <param name="customPart">the text of the customTemplatePart</param>
      /// <param name="weekCount"></param>
      private void SendMailToReceipients(DataRow mandatorRow, string langSetKey, int language, Guid trainingID, string trainingTitle, DateTime startDate, DateTime endDate, string customPartName, string customPart, string weekCount)
      {
         // The mandator is loaded from the row, so the mail uses the settings and recipients of
         // the row's mandator.
         var mandator = Veldabex.BizObjects.BOMandator.GetMandator((Guid)mandatorRow["mandator_id"]);
         SendMailToReceipients(mandator, langSetKey, language, trainingID, trainingTitle, startDate, endDate, customPartName, customPart, weekCount);
      }

      /// <summary>
      /// Sends an email with the given mailcode to all recipients configured for the
      /// training-status urls of the given mandator
      /// </summary>
      /// <param name="mandator">the given mandator</param>
      /// <param name="langSetKey">the code for the mail to be sent</param>
      /// <param name="language">the language key for the mail to be sent</param>
      /// <param name="trainingID">the guid of the training</param>
      /// <param name="trainingTitle">the title of the training</param>
      /// <param name="startDate">the current date of the training</param>
      /// <param name="endDate">the end date of the training</param>
      /// <param name="weekCount"></param>
      private void SendMailToReceipients(Mandator mandator, string langSetKey, int language, Guid trainingID, string trainingTitle, DateTime startDate, DateTime endDate, string weekCount)
      {
         // Recipient-list mail with no custom part. A null user id makes the template's configured
         // receivers the addressees.
         SendMail(true, mandator, null, langSetKey, language, trainingID, trainingTitle, startDate, endDate, null, null, weekCount);
      }

      /// <summary>
      /// Sends an email with the given mailcode to all recipients configured for the
      /// training-status urls of the given mandator
      /// </summary>
      /// <param name="mandator">the given mandator</param>
      /// <param name="langSetKey">the code for the mail to be sent</param>
      /// <param name="language">the language key for the language for the mail to be sent</param>
      /// <param name="trainingID">the guid of the training</param>
      /// <param name="trainingTitle">the title of the training</param>
      /// <param name="startDate">the current date of the training</param>
      /// <param name="endDate">the end date of the training</param>
      /// <param name="customPartName">the customTemplatePart to be used</param>
      /// <param name="customPart">the text of the customTemplatePart</param>
      /// <param name="weekCount"></param>
      private void SendMailToReceipients(Mandator mandator, string langSetKey, int language, Guid trainingID, string trainingTitle, DateTime startDate, DateTime endDate, string customPartName, string customPart, string weekCount)
      {
         // Recipient-list mail, with sendToManyReceivers true and no user id.
         SendMail(true, mandator, null, langSetKey, language, trainingID, trainingTitle, startDate, endDate, customPartName, customPart, weekCount);
      }

      private void SendMail(bool sendToManyReceivers, Mandator mandator, int? userID, string mailCodeKey, int language, Guid trainingID, string trainingTitle, DateTime startDate, DateTime endDate, string customPartName, string customPart, string weekCount)
      {
         // An empty attachment list means the mail has no files.
         SendMail(sendToManyReceivers, mandator, userID, mailCodeKey, language, trainingID, trainingTitle, startDate, endDate, customPartName, customPart, weekCount, new List<Guid>());
      }

      /// <summary>
      /// Shared mail builder. Loads the training, formats its dates in the mail language, and sets
      /// the source id and an optional date filter for participant-targeted templates. It then
      /// sends one mail through CoordinatedMailSender to a single user, or to the template's
      /// receivers when sendToManyReceivers is true.
      /// </summary>
      private void SendMail(bool sendToManyReceivers, Mandator mandator, int? userID, string mailCodeKey, int language, Guid trainingID, string trainingTitle, DateTime startDate, DateTime endDate, string customPartName, string customPart, string weekCount, List<Guid> attachmentIDs)
      {
         // Placeholders are handled here
         Dictionary<string, string> placeholders = new Dictionary<string, string> { { "weekCount", weekCount } };
         // The custom part stays null unless a part name is given. A name with a null text is
         // still passed on.
         KeyValuePair<string, string>? customPart1 = new KeyValuePair<string, string>?();
         if (!string.IsNullOrEmpty(customPartName))
         {
            placeholders.Add(customPartName, customPart);
            customPart1 = new KeyValuePair<string, string>(customPartName, customPart);
         }

         // The training is loaded again here, so flags and reminder hours come from the database
         // row, not from the notification row.
         DataRow training = BOTraining.Select(mandator.Id, trainingID);
         bool isVirtualTraining = CommonHelper.GetBool(training["isVirtual"], false);
         bool isMSTeamsTraining = CommonHelper.GetBool(training["isMSTeams"], false);
         bool isHybridTraining = CommonHelper.GetBool(training["isHybrid"], false);
         // Reminder lead time in hours. Missing means 0, which disables the date filter.
         int emailReminderHours = CommonHelper.GetInt(training["emailReminderHours"], 0);

         // The training action is built without a known workflow.
         BOTrainingAction.Training trainingAction = new BOTrainingAction.Training(training, BOTraining.WorkflowType.missingInTable);

         // Dates are formatted with the resource strings of the given language.
         Localization mailContentLocalization = new Localization(language, mandator.ResourceString);

         string startDateFormatted = WELRODOR.Utils.DateFormatting.DateRangeFormatter.FormatDateRange(startDate, null, mailContentLocalization.ShortDateTimeFormat);
         string endDateFormatted = WELRODOR.Utils.DateFormatting.DateRangeFormatter.FormatDateRange(endDate, null, mailContentLocalization.ShortDateTimeFormat);

         string startDateOnlyFormatted = String.Empty;
         string endDateOnlyFormatted = String.Empty;
         string dateRangeFormatted = String.Empty;
         string dateRange = String.Empty;
         // Date-only and range formats are optional. If any fails, the remaining ones keep their
         // empty defaults and the mail is still sent.
         try
         {
            startDateOnlyFormatted = WELRODOR.Utils.DateFormatting.DateRangeFormatter.FormatDateRange(startDate, null, mailContentLocalization.ShortDateOnlyFormat);
            endDateOnlyFormatted = WELRODOR.Utils.DateFormatting.DateRangeFormatter.FormatDateRange(endDate, null, mailContentLocalization.ShortDateOnlyFormat);
            dateRangeFormatted = PlaceholderFormatterFactory.GetPlaceholderFormatter(MailPlaceholderFormatterTypes.DateTime, new ResourceStringFormat(mandator.ResourceStringFormat)).FormatPlaceholderValue(language, startDate, endDate);
            dateRange = WELRODOR.Utils.DateFormatting.DateRangeFormatter.FormatDateRange(
               startDate, endDate, new Localization(language, mandator.ResourceString).ShortDateTimeFormat);
         }
         catch (Exception e)
         {
            // Only logged, so a formatting problem does not stop the mail.
            log.Warn("Caught exception when trying to set place holder {startDateOnly}, {endDateOnly} or {dateRangeFormatted}", e);
         }
         // Both values stay null for recipient-list templates.
         Guid? sourceIdEval = null;
         DateTime? dateFilter = null;
         // The six participant-facing templates get the training as source id, passed on to
         // CoordinatedMailSender.
         if (mailCodeKey.Equals("Jobs.ProcessTrainingNotifications.FeedbackExecute")
            || mailCodeKey.Equals("Jobs.ProcessTrainingNotifications.ParticipantTrainingReminder")
            || mailCodeKey.Equals("Jobs.ProcessTrainingNotifications.ParticipantVirtualTrainingReminder")
            || mailCodeKey.Equals("Jobs.ProcessTrainingNotifications.ParticipantMsTeamsTrainingReminder")
            || mailCodeKey.Equals("Training.EventFeedback.FirstReminder")
            || mailCodeKey.Equals("Training.EventFeedback.SubsequentReminder"))
         {
            sourceIdEval = trainingID;

            // Only the virtual and MS-Teams reminders get a date filter, and only with positive
            // reminder hours and a matching training flag. The plain reminder never gets one.
            if (mailCodeKey.Equals("Jobs.ProcessTrainingNotifications.ParticipantVirtualTrainingReminder") 
               && isVirtualTraining && emailReminderHours > 0)
            {
               // Example: a start at 10:00 with 24 reminder hours gives a filter of 10:00 on the
               // previous day.
               dateFilter = startDate.AddHours(-1 * emailReminderHours);
            }
            else if (mailCodeKey.Equals("Jobs.ProcessTrainingNotifications.ParticipantMsTeamsTrainingReminder") 
               && (isMSTeamsTraining || isHybridTraining) && emailReminderHours > 0)
            {
               dateFilter = startDate.AddHours(-1 * emailReminderHours);
            }
         }
         // weekCount and the optional organizer id go into the context along with the formatted
         // dates and the date filter.
         ITrainingNotificationContext context = new TrainingNotificationContext(trainingTitle, startDateFormatted, endDateFormatted, startDateOnlyFormatted, endDateOnlyFormatted, dateRangeFormatted, weekCount, trainingID, mandator.Id, mandator.SystemUser.UserId, dateFilter, trainingID, training.IsNull("organizer_id") ? default(Guid?) : (Guid)training["organizer_id"], trainingAction, dateRange);
         MessagePlaceholderCombiner<ITrainingNotificationContext> placeholderCombiner = new MessagePlaceholderCombiner<ITrainingNotificationContext>(
            context, new TrainingNotificationMailFactory(customPart1, sendToManyReceivers), new ActionExecutingUser());

         // A named custom part is forced, so the combiner uses it even when the template would not
         // select it by itself.
         if (!String.IsNullOrEmpty(customPartName))
            placeholderCombiner.ForcePlaceholder(customPartName);

         // sourceIdEval is null for recipient-list templates and the training id for participant
         // templates.
         CoordinatedMailSender mailSender = new CoordinatedMailSender(mailCodeKey, context, placeholderCombiner, sourceIdEval);

         // A missing user id becomes 0 in the recipient. The nullable id is also passed to
         // SendEmail.
         MailRecipient recipient = new MailRecipient
         {
            LanguageId = language,
            UserId = userID ?? 0
         };

         // Attaches exactly the given file ids. An empty list adds no attachments.
         var attachmentGenerator = new FixedFileListAttachmentGenerator(attachmentIDs);

         mailSender.SendEmail(recipient, null, userID, null, null, attachmentGenerator);
      }

      #region IDisposable Members
      /// <summary>
      /// The class holds no resources, so the method has nothing to release.
      /// </summary>
      public void Dispose()
      {
      }
      #endregion

      #region IVeldabexJob Members

      /// <summary>
      /// Auto-properties of the IVeldabexJob interface. Nothing in this class reads them.
      /// </summary>
      public int WarnTimeSpan { get; set; }
      public int ErrorTimeSpan { get; set; }

      #endregion
   }

}
