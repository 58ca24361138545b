/*
 * Applies meeting rules to meetings, participants, links, issues and the records under issues.
 * ApplyPreLogicAsync resolves each tracked entry to its owning meeting and stores it in
 * MtgMeeting, and also records added meetings and links in Entries. CheckRightsAsync and
 * ApplyPostLogicAsync then read MtgMeeting for that same entry, so they rely on pre-logic having
 * run first. After saving, ApplyLogicReverseAsync takes the first base entry from Entries. It
 * either fills in an added link's owner key and saves again, or adds a responsible participant to
 * a new meeting that has none. A per-meeting logic state makes the protocol-or-program link check
 * run at most once successfully.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Delo.Meetings.Constants;
using Briraria.Delo.Meetings.Extensions;
using Briraria.Delo.Meetings.Helpers;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Meetings.Model.Helpers;
using Briraria.Delo.Meetings.Model.Localization;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Helpers;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Model.Localization;
using Briraria.Delo.Platform.Storage.Services.Logic.MutationLogic;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Briraria.Delo.Meetings.Services.Logic.MutationLogic
{
    public class MtgMeetingMutationLogic : BaseMutationLogic
    {
        /// <summary>
        /// Every type listed here has a branch in ApplyPreLogicAsync that resolves its meeting. A
        /// type added here without such a branch would leave MtgMeeting holding whatever the
        /// previous entry set.
        /// </summary>
        public static readonly HashSet<Type> SupportedTypes = new()
        {
            typeof(IMtgMeeting),
            typeof(IMtgParticipant),
            typeof(IMtgLink),
            typeof(IMtgArMeetingValue),
            typeof(IMtgMeetingRubric),
            typeof(IMtgIssue),
            typeof(IMtgIssueDecision),
            typeof(IMtgIssueRubric),
            typeof(IMtgInvited),
            typeof(IMtgCoinvited),
            typeof(IMtgOpinion)
        };

        /// <summary>
        /// Maps each possible link owner type to its key property name and owner kind. The meeting
        /// pair matches the arguments CheckMtgLinkProtocolOrProgramAsync passes when it lists
        /// meeting-level links.
        /// </summary>
        public static readonly Dictionary<Type, (string KeyName, string OwnerKind)> MtgLinkKeys = new()
        {
            [typeof(IMtgMeeting)] = ("IsnMtgMeeting", MtgLinkOwnerKind.Meeting),
            [typeof(IMtgIssue)] = ("IsnMtgIssue", MtgLinkOwnerKind.Issue),
            [typeof(IMtgParticipant)] = ("IsnMtgParticipant", MtgLinkOwnerKind.Participant)
        };

        /// <summary>
        /// Meeting of the entry being processed. ApplyPreLogicAsync overwrites it for each entry.
        /// Reverse logic and AppendSecretaryAsync use the value left after the last entry.
        /// </summary>
        protected IMtgMeeting MtgMeeting;

        public MtgMeetingMutationLogic(IServiceProvider provider, IMiddlewareContext context)
            : base(provider, context)
        {
        }

        /// <summary>
        /// Requires the meeting to own at least one link of kind protocol or program; it is called
        /// when an annex is added to an issue. It runs only while the meeting's logic state is
        /// Initialized, and any other state returns at once. On success the state becomes
        /// Completed, so later annexes in the same context skip the query. When it throws, the
        /// state stays Initialized.
        /// </summary>
        private async Task CheckMtgLinkProtocolOrProgramAsync(CancellationToken cancellationToken = default)
        {
            if (DeloContext.GetLogicState("MtgMeeting_MtgLinkProtocolOrProgram", MtgMeeting) != Platform.Storage.Constants.LogicState.Initialized)
                return;

            var mtgLinkList = await DataContextHelper.GetMtgLinkListAsync(MtgMeeting, "IsnMtgMeeting", MtgLinkOwnerKind.Meeting, cancellationToken);
            // The kinds are compared exactly, so the comparison is case-sensitive. A meeting that
            // has only other kinds of links, or no links at all, fails.
            if (!mtgLinkList.Any(p => p.KindLink == "protocol" || p.KindLink == "program"))
                throw ErrorHelperMtg.CommonBusinessError<BusinessLogicException>("MTG_LINK_PROTOCOL_PROGRAM_EMPTY");

            DeloContext.SetLogicState("MtgMeeting_MtgLinkProtocolOrProgram", MtgMeeting, Platform.Storage.Constants.LogicState.Completed);
        }

        protected override async Task ApplyPreLogicAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default)
        {
            // Only added meetings and links are recorded, each with its original and current
            // values. ApplyLogicReverseAsync later picks the first recorded entry whose IsBase is
            // set to decide its follow-up work.
            if ((entityEntry.Entity is IMtgLink || entityEntry.Entity is IMtgMeeting) &&
                entityEntry.State == EntityState.Added)
            {
                Entries.Add(new(entityEntry.Entity, entityEntry.State, true,
                    entityEntry.OriginalValues, entityEntry.CurrentValues, false));
            }

            // Each branch walks references up to the meeting. Entities that hang under an issue
            // take two hops, e.g. an opinion is resolved to its MtgIssue and then to that issue's
            // MtgMeeting. An entity matching no branch leaves MtgMeeting unchanged.
            if (entityEntry.Entity is IMtgMeeting mtgMeeting)
            {
                MtgMeeting = mtgMeeting;
            }
            else if (entityEntry.Entity is IMtgParticipant mtgParticipant)
            {
                MtgMeeting = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgParticipant,
                    mp => mp.MtgMeeting,
                    cancellationToken);
            }
            else if (entityEntry.Entity is IMtgArMeetingValue mtgArMeetingValue)
            {
                MtgMeeting = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgArMeetingValue,
                    p => p.MtgMeeting,
                    cancellationToken);
            }
            else if (entityEntry.Entity is IMtgMeetingRubric mtgMeetingRubric)
            {
                MtgMeeting = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgMeetingRubric,
                    mp => mp.MtgMeeting,
                    cancellationToken);
            }
            else if (entityEntry.Entity is IMtgIssue mtgIssueEntity)
            {
                MtgMeeting = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgIssueEntity,
                    mp => mp.MtgMeeting,
                    cancellationToken);
            }
            else if (entityEntry.Entity is IMtgLink mtgLink)
            {
                // Links go through a dedicated helper because their owner may be a meeting, an
                // issue or a participant rather than a single reference.
                MtgMeeting = await DataContextHelper.GetMtgMeetingFromLinkAsync(mtgLink, cancellationToken);
            }
            else if (entityEntry.Entity is IMtgIssueDecision mtgIssueDecision)
            {
                var mtgIssue = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgIssueDecision,
                    mp => mp.MtgIssue,
                    cancellationToken);

                MtgMeeting = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgIssue,
                    mp => mp.MtgMeeting,
                    cancellationToken);
            }
            else if (entityEntry.Entity is IMtgIssueRubric mtgIssueRubric)
            {
                var mtgIssue = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgIssueRubric,
                    mp => mp.MtgIssue,
                    cancellationToken);

                MtgMeeting = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgIssue,
                    mp => mp.MtgMeeting,
                    cancellationToken);
            }
            else if (entityEntry.Entity is IMtgInvited mtgInvited)
            {
                var mtgIssue = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgInvited,
                    mp => mp.MtgIssue,
                    cancellationToken);

                MtgMeeting = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgIssue,
                    mp => mp.MtgMeeting,
                    cancellationToken);
            }
            else if (entityEntry.Entity is IMtgCoinvited mtgCoinvited)
            {
                var mtgIssue = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgCoinvited,
                    mp => mp.MtgIssue,
                    cancellationToken);

                MtgMeeting = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgIssue,
                    mp => mp.MtgMeeting,
                    cancellationToken);
            }
            else if (entityEntry.Entity is IMtgOpinion mtgOpinion)
            {
                var mtgIssue = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgOpinion,
                    mp => mp.MtgIssue,
                    cancellationToken);

                MtgMeeting = await DataContextHelper.GetEntityFromReferenceAsync(
                    mtgIssue,
                    mp => mp.MtgMeeting,
                    cancellationToken);
            }
        }

        /// <summary>
        /// Added entries skip the read check when the meeting itself is being added, or when the
        /// meeting's entry has pending changes in this context. In that case the meeting may not
        /// exist in storage yet. Every other entry needs read access to the meeting. Deleting a
        /// meeting also needs the EditEvents right for the responsible or the chairman
        /// participant's department code.
        /// </summary>
        protected override async Task CheckRightsAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default)
        {
            // Так как IsnMtgMeeting может быть установлен при добавлении,
            // то нужно соблюсти условия для добавления
            if (entityEntry.State == EntityState.Added)
            {
                if (entityEntry.Entity is IMtgMeeting)
                {
                    return;
                }

                // This covers children added together with a new or modified meeting in the same
                // save.
                if (DataContext.Entry(MtgMeeting).State.HasAnyChange())
                {
                    return;
                }
            }

            if (!await DataContextHelper.MtgMeetingSecurity(MtgMeeting).CanReadAsync(cancellationToken))
            {
                throw ErrorHelperMtg.CommonBusinessError<BusinessLogicException>("MTG_MEETING_NO_READ_RIGHT");
            }

            // Для мероприятий нужно установить минимальные права на удаления,
            // иначе получится, что любой авторизированный пользователь может удалить
            // собрание (если имеет право на чтение).
            if (entityEntry.Entity is IMtgMeeting && entityEntry.State == EntityState.Deleted)
            {
                // The responsible code is tried first, and the chairman code is asked only when
                // that fails. For example, if the responsible check is denied but the chairman
                // check is granted, the delete proceeds.
                var participants = await DataContextHelper.GetCollectionAsync(MtgMeeting, p => p.MtgParticipants, cancellationToken);
                // A responsible participant may have been removed and a chairman is optional. A
                // missing one passes an empty code, and the decision rests on the other's code.
                var responsibleDue = participants.FirstOrDefault(p => p.RoleType == MtgParticipantRoleType.Responsible)?.DueDl ?? string.Empty;
                var chairmanDue = participants.FirstOrDefault(p => p.RoleType == MtgParticipantRoleType.Chairman)?.DueDl ?? string.Empty;

                // Both lookups use the same absolute right. The helper decides the outcome for
                // each department code.
                var hasRights = await UserRightsHelperService.HasDeloRightForAsync(AbsoluteRightDelo.EditEvents, responsibleDue, cancellationToken);

                if (!hasRights)
                {
                    hasRights = await UserRightsHelperService.HasDeloRightForAsync(AbsoluteRightDelo.EditEvents, chairmanDue, cancellationToken);
                }

                if (!hasRights)
                {
                    // The message arguments are role names chosen by meeting type. Event meetings
                    // name the responsible and the organizer, and other meetings name the
                    // secretary and the chairman.
                    throw ErrorHelperMtg.CommonBusinessError<BusinessLogicException>("MTG_MEETING_NO_DELETE_RIGHT",
                        MtgMeeting.MeetingType == MtgMeetingType.Event ? BusinessErrorsMtg.MTG_PARTICIPANT_RESPONSIBLE : BusinessErrorsMtg.MTG_PARTICIPANT_SECRETARY,
                        MtgMeeting.MeetingType == MtgMeetingType.Event ? BusinessErrorsMtg.MTG_PARTICIPANT_ORGANIZER : BusinessErrorsMtg.MTG_PARTICIPANT_CHAIRMAN);
                }
            }
        }

        /// <summary>
        /// Validates added or updated entities after the other logic has run. For a meeting entry,
        /// MtgMeeting is the entity itself, so the checks read it through that field. Deleted
        /// entries are validated only for the annex-free parts below, meaning not at all.
        /// </summary>
        protected override async Task ApplyPostLogicAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default)
        {
            if (entityEntry.Entity is IMtgMeeting)
            {
                if (entityEntry.State.IsAddOrUpdate())
                {
                    ValidationHelper<ResourceManagerWrapperMtg>.ValidateValueRequired<IMtgMeeting, MtgMeetingStatus?>(MtgMeeting.MeetingStatus, nameof(MtgMeeting.MeetingStatus));
                    ValidationHelper<ResourceManagerWrapperMtg>.ValidateValueRequired<IMtgMeeting, string>(MtgMeeting.MeetingNum, nameof(MtgMeeting.MeetingNum));
                    ValidationHelper<ResourceManagerWrapperMtg>.ValidateValueRequired<IMtgMeeting, string>(MtgMeeting.Name, nameof(MtgMeeting.Name));

                    // The approver and the approval date are checked only when an approver code is
                    // set. The date itself is not required here.
                    if (!string.IsNullOrEmpty(MtgMeeting.ApproveDuePerson))
                    {
                        // Проверка персоны на то является ли указанный ее код кодом персоны
                        var approvePerson = await DataContextHelper.GetEntityFromReferenceAsync(MtgMeeting, mm => mm.ApprovePerson, cancellationToken);
                        // An approver whose IsNode is 0 is rejected with the department-not-person
                        // error. The error text names the approver property and the meeting
                        // entity.
                        if (approvePerson.IsNode == 0)
                        {
                            throw new InvalidOperationException(string.Format(SystemErrors.DEPARTMENT_NOT_PERSON, Model.Properties.Resources.MtgMeeting_ApprovePerson_name, Model.Properties.Resources.MtgMeeting_name));
                        }

                        // Проверка даты заверения.
                        ValidationHelper<ResourceManagerWrapperMtg>.ValidateDateHasNoTime<IMtgMeeting>(MtgMeeting.ApproveDate, nameof(MtgMeeting.ApproveDate));
                    }

                    // Every saved meeting needs a department code, whatever its type. The error
                    // names the responsible role for events and the secretary role otherwise.
                    if (string.IsNullOrEmpty(MtgMeeting.DueDep))
                    {
                        throw ErrorHelperMtg.CommonBusinessError<BusinessLogicException>("MTG_MEETING_NO_RESPONSIBLE",
                            MtgMeeting.MeetingType == MtgMeetingType.Event ? BusinessErrorsMtg.MTG_PARTICIPANT_RESPONSIBLE : BusinessErrorsMtg.MTG_PARTICIPANT_SECRETARY);
                    }

                    // Only meetings that are not events need a chairman participant. Events are
                    // saved without one.
                    if (MtgMeeting.MeetingType != MtgMeetingType.Event)
                    {
                        var participants = await DataContextHelper.GetCollectionAsync(MtgMeeting, p => p.MtgParticipants, cancellationToken);
                        // Participants are loaded through the helper, so the check can see
                        // participants added in the same context.
                        if (!participants.Any(p => p.RoleType == MtgParticipantRoleType.Chairman))
                        {
                            throw ErrorHelperMtg.CommonBusinessError<BusinessLogicException>("MTG_MEETING_CHAIRMAN_NOT_FOUND");
                        }
                    }
                }
            }
            else if (entityEntry.Entity is IMtgIssue mtgIssue)
            {
                if (entityEntry.State.IsAddOrUpdate())
                {
                    // The issue type picks the required text. Types below 5, e.g. 3, require
                    // DocumentName. A missing type or a value of 5 or more, e.g. 7, requires
                    // IssueText.
                    if (mtgIssue.IsnMtgIssueType.HasValue && mtgIssue.IsnMtgIssueType < 5)
                    {
                        ValidationHelper<ResourceManagerWrapperMtg>.ValidateValueRequired<IMtgIssue, string>(mtgIssue.DocumentName, nameof(mtgIssue.DocumentName));
                    }
                    else
                    {
                        ValidationHelper<ResourceManagerWrapperMtg>.ValidateValueRequired<IMtgIssue, string>(mtgIssue.IssueText, nameof(mtgIssue.IssueText));
                    }
                }
            }
            else if (entityEntry.Entity is IMtgLink mtgLink && mtgLink.OwnerKind == MtgLinkOwnerKind.Issue)
            {
                if (entityEntry.State.IsAddOrUpdate())
                {
                    ValidationHelper<ResourceManagerWrapperMtg>.ValidateValueRequired<IMtgLink, string>(mtgLink.Name, nameof(mtgLink.Name));
                }

                // Adding an annex to an issue requires a protocol or program link on the meeting
                // that owns the issue.
                if (entityEntry.State == EntityState.Added && mtgLink.KindLink == "annex")
                {
                    await CheckMtgLinkProtocolOrProgramAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Runs once the batch has been saved and looks only at the first base entry. A link added
        /// with IsnOwner 0 gets the key copied from its Owner entity and is saved again. A newly
        /// added meeting without a responsible participant gets one for the current user.
        /// </summary>
        public override async Task ApplyLogicReverseAsync(CancellationToken cancellationToken = default)
        {
            var logicEntry = Entries.FirstOrDefault(p => p.IsBase);

            if (logicEntry != null && logicEntry.Entity is IMtgLink mtgLink && mtgLink.IsnOwner == 0)
            {
                // Tracking the link ensures the owner-key assignment below is included in the
                // following save.
                DataContext.EnsureTracked(mtgLink);

                // Owner is cast according to OwnerKind. An owner kind outside these three leaves
                // IsnOwner at 0, yet the context is still saved.
                switch (mtgLink.OwnerKind)
                {
                    case MtgLinkOwnerKind.Meeting:
                        mtgLink.IsnOwner = ((IMtgMeeting)mtgLink.Owner).IsnMtgMeeting;
                        break;
                    case MtgLinkOwnerKind.Issue:
                        mtgLink.IsnOwner = ((IMtgIssue)mtgLink.Owner).IsnMtgIssue;
                        break;
                    case MtgLinkOwnerKind.Participant:
                        mtgLink.IsnOwner = ((IMtgParticipant)mtgLink.Owner).IsnMtgParticipant;
                        break;
                }

                await DataContext.SaveChangesAsync(cancellationToken);

                return;
            }

            // Ищем добавленное мероприятие
            if (logicEntry != null
                && logicEntry.Entity is IMtgMeeting
                && logicEntry.State == EntityState.Added)
            {
                // Participants are read cache-first, so ones added in the same batch count. A
                // responsible participant supplied by the caller prevents the automatic one.
                var participants = await DataContextHelper.GetCollectionAsync(MtgMeeting, p => p.MtgParticipants, cancellationToken, false, Platform.Storage.Services.CacheUse.CacheFirst);

                if (!participants.Any(p => p.RoleType == MtgParticipantRoleType.Responsible))
                {
                    await AppendSecretaryAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Creates a participant for MtgMeeting with the current user's department code as DueDl
        /// and the Responsible role. The role name is the responsible label for events and the
        /// secretary label for other meetings. The participant is marked added and saved right away
        /// through the base SaveChangesAsync.
        /// </summary>
        private async Task AppendSecretaryAsync(CancellationToken cancellationToken = default)
        {
            var mtgParticipant = ((IMtgContext)DataContext).CreateMtgParticipant();
            mtgParticipant.MtgMeeting = MtgMeeting;
            mtgParticipant.DueDl = User.UserCl.DueDep;
            mtgParticipant.RoleType = MtgParticipantRoleType.Responsible;
            mtgParticipant.RoleName = MtgMeeting.MeetingType == MtgMeetingType.Event
                ? BusinessErrorsMtg.MTG_PARTICIPANT_RESPONSIBLE
                : BusinessErrorsMtg.MTG_PARTICIPANT_SECRETARY;

            DataContext.SetAddedState(mtgParticipant);
            await SaveChangesAsync(null, cancellationToken);
        }
    }
}
