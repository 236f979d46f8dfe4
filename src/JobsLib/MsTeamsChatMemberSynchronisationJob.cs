/*
 * Brings Microsoft Teams chat participants in line with membership data from BOChats, for each
 * mandator with the Teams feature enabled. Run looks up the time of the last successful run once.
 * For each enabled mandator it first applies participant changes to chats that changed since then,
 * and then processes chats deleted since then by passing an empty participant list. Outcomes are
 * collected per chat and per mandator in lists exposed as read-only views.
 */
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Veldabex.BizObjects;
using Veldabex.BizObjects.MsTeams;
using Veldabex.Core;
using Veldabex.Jobs.Services;

namespace Veldabex.Jobs.JobsLib
{

    public class MsTeamsChatMemberSynchronisationJob: VeldabexJob
    {
        /// <summary>
        /// Nothing in this class clears these lists, so if Run executes more than once on the same
        /// instance, they hold the entries of every run. The public properties wrap them with
        /// AsReadOnly, which gives a live view rather than a copy.
        /// </summary>
        private List<Guid> _skippedMandators = new List<Guid>();
        private List<string> _successfullyUpdatedChats = new List<string>();
        private List<string> _modifiedChats = new List<string>();
        private List<string> _failedUpdatedChats = new List<string>();
        private List<string> _successfullyDeletedChats = new List<string>();
        private List<string> _failedDeletedChats = new List<string>();
        private List<Guid> _processedMandators = new List<Guid>();
        public System.Collections.ObjectModel.ReadOnlyCollection<Guid> SkippedMandators => _skippedMandators.AsReadOnly();
        public System.Collections.ObjectModel.ReadOnlyCollection<string> SuccessfullyUpdatedChats => _successfullyUpdatedChats.AsReadOnly();
        public System.Collections.ObjectModel.ReadOnlyCollection<string> ModifiedChats => _modifiedChats.AsReadOnly();
        public System.Collections.ObjectModel.ReadOnlyCollection<string> FailedUpdatedChats => _failedUpdatedChats.AsReadOnly();
        public System.Collections.ObjectModel.ReadOnlyCollection<string> SuccessfullyDeletedChats => _successfullyDeletedChats.AsReadOnly();
        public System.Collections.ObjectModel.ReadOnlyCollection<string> FailedDeletedChats => _failedDeletedChats.AsReadOnly();
        public System.Collections.ObjectModel.ReadOnlyCollection<Guid> ProcessedMandators => _processedMandators.AsReadOnly();

        protected override void Run()
        {
            // The last-run lookup gets a mandator id only when exactly one mandator is being
            // processed; with zero or several mandators it gets null. The same timestamp is then
            // used for every mandator in the loop.
            var mandatorId = Mandators.Count == 1 ? Mandators.First().Id : (Guid?)null;
            var lastSuccessfulJobRun = BOJobs.GetLastSuccessfulJobRun(this.GetType().FullName, mandatorId, RunTime?.DateTime);

            foreach (var mandator in Mandators)
            {
                if (!mandator.VeldabexSettings.Features.MSTeams.Enabled())
                {
                    log.InfoFormat("Skipping mandator '{0}' as MS Teams is not enabled for them.", mandator.Name);
                    _skippedMandators.Add(mandator.Id);
                    continue;
                }

                var s = Stopwatch.StartNew();

                log.InfoFormat("Starting chat member sync for mandator '{0}'", mandator.Name);

                // The mandator is recorded as processed before any work starts, so it stays listed
                // even if a later call throws. No exception is caught in this loop, so such a
                // throw also ends processing for the remaining mandators.
                _processedMandators.Add(mandator.Id);
                
                // For each mandator, membership changes are applied before deletions.
                ProcessMembershipChanges(lastSuccessfulJobRun, mandator);
                ProcessChatDeletions(lastSuccessfulJobRun, mandator);

                s.Stop();
                log.InfoFormat("Finished chat member sync for mandator '{0}' after {1}", mandator.Name, s.Elapsed);
            }
        }

        private void ProcessMembershipChanges(DateTime? lastSuccessfulJobRun, Mandator mandator)
        {
            // Keyed by Teams chat id; each value is the member list passed as the chat's
            // participants.
            var currentMembersForChangedChats = BOChats.GetChatTGMembershipChanges(mandator.Id, lastSuccessfulJobRun);

            foreach (var teamsChatId in currentMembersForChangedChats.Keys)
            {
                log.InfoFormat("Start syncing participants for chat '{0}'", teamsChatId);
                // The async call runs on a thread-pool thread and is blocked on with .Result, so
                // chats are updated one after another. An exception thrown inside it arrives
                // wrapped in an AggregateException.
                var result = System.Threading.Tasks.Task.Run(async () => await ChatManager.ChangeChatParticipants(mandator.VeldabexSettings.Features.MSTeams,
                                                                                                                   teamsChatId,
                                                                                                                   currentMembersForChangedChats[teamsChatId], true)).Result;
                if (result.Success)
                {
                    _successfullyUpdatedChats.Add(teamsChatId);
                    // ModifiedChats is a subset of SuccessfullyUpdatedChats: a chat is added there
                    // only when the update succeeded and reported changed participants.
                    if (result.Value.WereParticpantsChanged())
                    {
                        _modifiedChats.Add(teamsChatId);
                    }
                }
                else
                {
                    log.ErrorFormat("Failed to update teams chat '{0}': {1}", teamsChatId, result.Error);
                    _failedUpdatedChats.Add(teamsChatId);
                }

                log.InfoFormat("Finished syncing participants for chat '{0}'", teamsChatId);
            }
        }

        private void ProcessChatDeletions(DateTime? lastSuccessfulJobRun, Mandator mandator)
        {
            var deletedChatsResult = BOChats.GetDeletedChats(mandator.Id, lastSuccessfulJobRun);

            // If the deleted chats cannot be retrieved, the error is logged and this mandator gets
            // no deletion processing. Run then moves on to the next mandator.
            if (deletedChatsResult.Failure)
            {
                log.ErrorFormat("Retrieving deleted chats failed: {0}", deletedChatsResult.Error);
                return;
            }


            foreach (var deletedChat in deletedChatsResult.Value)
            {
                var chatId = deletedChat.Item1;
                var teamsChatId = deletedChat.Item2;
                
                // A chat without a Teams chat id is logged and skipped, and it ends up in neither
                // deletion list.
                if (string.IsNullOrEmpty(teamsChatId))
                {
                    log.InfoFormat("Skipping delete processing for chat with ID {0} as the teams chat ID is null or empty.", chatId);
                    continue;
                }
                
                log.InfoFormat("Start removing participants for deleted chat ID: '{0}', teams chat ID: '{1}'", chatId, teamsChatId);

                // An empty member list is passed as the participant list, with false as the last
                // argument, where the update path passes the chat's member list and true.
                var result = System.Threading.Tasks.Task.Run(async () => await ChatManager.ChangeChatParticipants(mandator.VeldabexSettings.Features.MSTeams, teamsChatId, new List<AadUserConversationMember>(), false)).Result;
                
                if (result.Success)
                {
                    _successfullyDeletedChats.Add(teamsChatId);
                }
                else
                {
                    log.ErrorFormat("Failed to delete teams chat ID: '{0}', teams chat ID: '{1}', error: {2}", chatId, teamsChatId, result.Error);
                    _failedDeletedChats.Add(teamsChatId);
                }

                log.InfoFormat("Finished removing participants for chat ID: '{0}', teams chat ID: '{1}'", chatId, teamsChatId);
            }
        }
    }
}
