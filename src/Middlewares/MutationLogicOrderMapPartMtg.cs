/*
 * Supplies the meeting module's part of the mutation order map by pairing each meeting entity
 * interface with a numeric rank, which the base class exposes through EntitiesOrder.
 */
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Middlewares;
using Briraria.Delo.Platform.Storage.Model;
using System;
using System.Collections.Generic;

namespace Briraria.Delo.Meetings.Middlewares
{
    internal class MutationLogicOrderMapPartMtg : MutationLogicOrderMapPartBase
    {
        /// <summary>
        /// Dictionary lookup matches the exact Type, so a concrete entity class finds no entry
        /// unless the caller first resolves its interface. Ranks run from 400 to 410 with 402
        /// unused, and links sit apart at 580.
        /// </summary>
        private static readonly Dictionary<System.Type, long> _entitiesOrder =
            new Dictionary<System.Type, long>
            {
                {typeof(IMtgMeeting), 400},
                {typeof(IMtgParticipant), 401 },
                {typeof(IMtgArMeetingValue), 403},
                {typeof(IMtgMeetingRubric), 404},
                {typeof(IMtgIssue), 405},
                {typeof(IMtgIssueDecision), 406},
                {typeof(IMtgIssueRubric), 407},
                {typeof(IMtgInvited), 408},
                {typeof(IMtgCoinvited), 409},
                {typeof(IMtgOpinion), 410},
                {typeof(IMtgLink), 580}
            };

        public override IReadOnlyDictionary<Type, long> EntitiesOrder => _entitiesOrder;
    }
}
