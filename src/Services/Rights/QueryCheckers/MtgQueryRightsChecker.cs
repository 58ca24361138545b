/*
 * Narrows read queries over meeting entities to the rows the current user may see. Each supported
 * source type gets a Where filter inserted through ModifyQueryInsidePaging. The filter walks from
 * the entity to its meeting's participants. It keeps a row when a UserDeps row for UserId, with
 * FuncNum 35 or 36, has a Due that starts the participant's DueDl. Queries whose context IsLinked
 * to a meeting, issue or participant get no filter. The class overrides SkipCheckRightsForMutation
 * to true, and a source of any other type throws.
 */
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Briraria.Delo.Platform.Storage.Services.Rights.QueryCheckers;
using Microsoft.EntityFrameworkCore;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.Storage.Extensions;

namespace Briraria.Delo.Meetings.Services.Rights.QueryCheckers;

public class MtgQueryRightsChecker : BaseQueryRightsChecker
{
    /// <summary>
    /// The entity interfaces this checker accepts, shared with QueryRightsCheckerMapPartMtg for
    /// registration; each entry has a matching case in AddRightsCheckInner, so adding a type here
    /// needs a new case or the default branch throws for it.
    /// </summary>
    public static readonly HashSet<Type> SupportedTypes =
    [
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
        typeof(IMtgOpinion),
    ];

    public MtgQueryRightsChecker(IServiceProvider serviceProvider, User? user)
        : base(serviceProvider, user)
    {
    }

    protected override bool SkipCheckRightsForMutation => true;

    protected override void AddRightsCheckInner<T>(QueryContext<T> context)
    {
        // When the context IsLinked to any of these three types the method returns before the
        // switch, so the source is left unchanged whatever its type.
        if (context.IsLinked<IMtgMeeting>()
            || context.IsLinked<IMtgIssue>()
            || context.IsLinked<IMtgParticipant>())
        {
            return;
        }

        switch (context.Source)
        {
            case IQueryable<IMtgMeeting> meetingQuery:

                // Meeting queries linked to IRefFile are also passed through without a participant
                // filter.
                if (context.IsLinked<IRefFile>())
                {
                    return;
                }

                // The filter is applied inside paging by ModifyQueryInsidePaging, and the result
                // is cast back to IQueryable<T> because T is the entity type this case matched.
                context.Source = meetingQuery.ModifyQueryInsidePaging(q =>
                {
                    // The UserDeps lookup is part of the expression tree, so it becomes a subquery
                    // in the same database query. LIKE with a trailing % is a prefix test: a Due
                    // of "0.1." matches a participant DueDl of "0.1.5." but not "0.2.".
                    return q.Where(i => i.MtgParticipants.Any(p =>
                        DataContext.UserDeps
                            .Where(ud => ud.IsnLclassif == UserId
                                         && (ud.FuncNum == 35 || ud.FuncNum == 36))
                            .Any(ud => EF.Functions.Like(p.DueDl, ud.Due + "%"))));
                }) as IQueryable<T>;

                break;
            case IQueryable<IMtgParticipant> participantQuery:
                context.Source = participantQuery.ModifyQueryInsidePaging(q =>
                {
                    // Participants are filtered on their own DueDl with no hop to the meeting, so
                    // a participant row is kept only when that participant's own value matches,
                    // not when another participant of the same meeting does.
                    return q.Where(i => DataContext.UserDeps
                        .Where(ud => ud.IsnLclassif == UserId
                                     && (ud.FuncNum == 35 || ud.FuncNum == 36))
                        .Any(ud => EF.Functions.Like(i.DueDl, ud.Due + "%")));
                }) as IQueryable<T>;

                break;
            case IQueryable<IMtgArMeetingValue> arMeetingValueQuery:
                context.Source = arMeetingValueQuery.ModifyQueryInsidePaging(q =>
                {
                    // The Any form with one combined predicate gives the same result as the
                    // Where-then-Any form above; the rule is that at least one participant of the
                    // owning meeting matches.
                    return q.Where(i => i.MtgMeeting.MtgParticipants.Any(p =>
                        DataContext.UserDeps
                            .Any(ud => ud.IsnLclassif == UserId
                                       && (ud.FuncNum == 35 ||
                                           ud.FuncNum == 36)
                                       && EF.Functions.Like(p.DueDl, ud.Due + "%"))));
                }) as IQueryable<T>;

                break;
            case IQueryable<IMtgMeetingRubric> meetingRubricQuery:
                context.Source = meetingRubricQuery.ModifyQueryInsidePaging(q =>
                {
                    return q.Where(i => i.MtgMeeting.MtgParticipants.Any(p =>
                        DataContext.UserDeps
                            .Any(ud => ud.IsnLclassif == UserId
                                       && (ud.FuncNum == 35 ||
                                           ud.FuncNum == 36)
                                       && EF.Functions.Like(p.DueDl, ud.Due + "%"))));
                }) as IQueryable<T>;

                break;

            // Issues reach participants through their MtgMeeting, so an issue is visible exactly
            // when its meeting is.
            case IQueryable<IMtgIssue> issueQuery:
                context.Source = issueQuery.ModifyQueryInsidePaging(q =>
                {
                    return q.Where(i => i.MtgMeeting.MtgParticipants.Any(p =>
                        DataContext.UserDeps
                            .Any(ud => ud.IsnLclassif == UserId
                                       && (ud.FuncNum == 35 ||
                                           ud.FuncNum == 36)
                                       && EF.Functions.Like(p.DueDl, ud.Due + "%"))));
                }) as IQueryable<T>;

                break;
            case IQueryable<IMtgIssueDecision> issueDecisionQuery:
                context.Source = issueDecisionQuery.ModifyQueryInsidePaging(q =>
                {
                    // Decisions need two hops, through MtgIssue and then MtgMeeting, before
                    // reaching participants.
                    return q.Where(i => i.MtgIssue.MtgMeeting.MtgParticipants.Any(p =>
                        DataContext.UserDeps
                            .Any(ud => ud.IsnLclassif == UserId
                                       && (ud.FuncNum == 35 ||
                                           ud.FuncNum == 36)
                                       && EF.Functions.Like(p.DueDl, ud.Due + "%"))));
                }) as IQueryable<T>;

                break;

            case IQueryable<IMtgIssueRubric> issueRubricQuery:
                context.Source = issueRubricQuery.ModifyQueryInsidePaging(q =>
                {
                    return q.Where(i => i.MtgIssue.MtgMeeting.MtgParticipants.Any(p =>
                        DataContext.UserDeps
                            .Any(ud => ud.IsnLclassif == UserId
                                       && (ud.FuncNum == 35 ||
                                           ud.FuncNum == 36)
                                       && EF.Functions.Like(p.DueDl, ud.Due + "%"))));
                }) as IQueryable<T>;

                break;

            case IQueryable<IMtgInvited> invitedQuery:
                context.Source = invitedQuery.ModifyQueryInsidePaging(q =>
                {
                    // Invited rows hang directly off the meeting, unlike co-invited rows, which go
                    // through the issue.
                    return q.Where(i => i.MtgMeeting.MtgParticipants.Any(p =>
                        DataContext.UserDeps
                            .Any(ud => ud.IsnLclassif == UserId
                                       && (ud.FuncNum == 35 ||
                                           ud.FuncNum == 36)
                                       && EF.Functions.Like(p.DueDl, ud.Due + "%"))));
                }) as IQueryable<T>;

                break;
            case IQueryable<IMtgCoinvited> coinvitedQuery:
                context.Source = coinvitedQuery.ModifyQueryInsidePaging(q =>
                {
                    // Co-invited rows follow MtgIssue to MtgMeeting, so visibility follows the
                    // issue's meeting.
                    return q.Where(i => i.MtgIssue.MtgMeeting.MtgParticipants.Any(p =>
                        DataContext.UserDeps
                            .Any(ud => ud.IsnLclassif == UserId
                                       && (ud.FuncNum == 35 ||
                                           ud.FuncNum == 36)
                                       && EF.Functions.Like(p.DueDl, ud.Due + "%"))));
                }) as IQueryable<T>;

                break;

            case IQueryable<IMtgOpinion> opinionQuery:
                context.Source = opinionQuery.ModifyQueryInsidePaging(q =>
                {
                    // Opinions, like decisions and issue rubrics, are filtered through their
                    // issue's meeting.
                    return q.Where(i => i.MtgIssue.MtgMeeting.MtgParticipants.Any(p =>
                        DataContext.UserDeps
                            .Any(ud => ud.IsnLclassif == UserId
                                       && (ud.FuncNum == 35 ||
                                           ud.FuncNum == 36)
                                       && EF.Functions.Like(p.DueDl, ud.Due + "%"))));
                }) as IQueryable<T>;

                break;
            case IQueryable<IMtgLink> linkQuery:
                context.Source = linkQuery.ModifyQueryInsidePaging(q =>
                {
                    // Links are filtered by the participants of the meeting they belong to.
                    return q.Where(i => i.MtgMeeting.MtgParticipants.Any(p =>
                        DataContext.UserDeps
                            .Any(ud => ud.IsnLclassif == UserId
                                       && (ud.FuncNum == 35 ||
                                           ud.FuncNum == 36)
                                       && EF.Functions.Like(p.DueDl, ud.Due + "%"))));
                }) as IQueryable<T>;

                break;
            default:
                // Reached only for a source type with no case above.
                throw WrongTypeException<T>();
        }
    }
}
