/*
 * Covers the defaults and checks applied when a meeting and its parts are saved. A new meeting
 * gets the user's department as secretary, or as responsible for an event. Refusals name missing
 * required fields and departments, and a chairman is required. The approver must be a node entry
 * with a date-only approval date, and issues need a document name or text by type. Changing any
 * stored part needs read rights on the meeting, and deleting it needs edit rights on the
 * responsible's or chairman's department. Each test seeds its own data on a fresh host.
 */
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Delo.Meetings.Tests;

/// <summary>
/// Saving a meeting and its parts through the host's save entry.
/// </summary>
public class MeetingSaveTests : IDisposable
{
    private readonly TestHost _host = new();

    /// <summary>
    /// Adds a chairman from 0.1.2. and returns the same instance, so it can wrap a factory call.
    /// </summary>
    private static MtgMeeting WithChairman(MtgMeeting meeting)
    {
        meeting.MtgParticipants.Add(new MtgParticipant { DueDl = "0.1.2.", RoleType = MtgParticipantRoleType.Chairman });
        return meeting;
    }

    [Fact]
    public async Task NewMeetingGetsTheUsersDepartmentAsSecretary()
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        _host.Grant(Users.Of(1, "0.1."), AbsoluteRightDelo.ViewEvents, "0.1.");
        var meeting = WithChairman(Meetings.New());
        session.Db.Add(meeting);

        await session.SaveAsync();

        // Exactly one responsible participant must be created, carrying the user's department 0.1.
        // and the secretary role name.
        var responsible = Assert.Single(await session.Db.Set<MtgParticipant>()
            .Where(p => p.IsnMtgMeeting == meeting.IsnMtgMeeting && p.RoleType == MtgParticipantRoleType.Responsible).ToListAsync());
        Assert.Equal("0.1.", responsible.DueDl);
        Assert.Equal("Секретарь", responsible.RoleName);
    }

    [Fact]
    public async Task NewEventGetsTheUsersDepartmentAsResponsibleWithoutChairman()
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        _host.Grant(Users.Of(1, "0.1."), AbsoluteRightDelo.EditEvents, "0.1.");
        // An event gets no chairman here, yet the save succeeds and its only participant is the
        // responsible one.
        session.Db.Add(Meetings.New(type: MtgMeetingType.Event));

        await session.SaveAsync();

        Assert.Equal("Ответственный", Assert.Single(session.Db.Set<MtgParticipant>()).RoleName);
    }

    [Fact]
    public async Task MeetingSavedWithAResponsibleKeepsOnlyThatOne()
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        // The user sits in 0.1. but the meeting already names 0.3., so the user's department is
        // not added as a second responsible.
        session.Db.Add(Meetings.With("0.3.", "0.3."));

        await session.SaveAsync();

        Assert.Equal("0.3.", Assert.Single(session.Db.Set<MtgParticipant>(),
            p => p.RoleType == MtgParticipantRoleType.Responsible).DueDl);
    }

    [Theory]
    [InlineData(nameof(MtgMeeting.MeetingStatus), "Статус")]
    [InlineData(nameof(MtgMeeting.MeetingNum), "Номер")]
    [InlineData(nameof(MtgMeeting.Name), "Наименование")]
    public async Task RequiredFieldIsNamedWhenEmpty(string field, string fieldName)
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        var meeting = WithChairman(Meetings.New());
        // The field is cleared through the indexer; the message format quotes the field's display
        // name and the object name.
        meeting[field] = null;
        session.Db.Add(meeting);

        var exception = await Assert.ThrowsAsync<BusinessLogicException>(session.SaveAsync);

        Assert.Equal($"Поле \"{fieldName}\" объекта \"Заседание\" должно быть заполнено", exception.Message);
    }

    /// <summary>
    /// The refusal names the secretary role for the default type and the responsible role for an
    /// event.
    /// </summary>
    [Theory]
    [InlineData(default(MtgMeetingType), "Секретарь")]
    [InlineData(MtgMeetingType.Event, "Ответственный")]
    public async Task MeetingWithoutDepartmentIsRefusedNamingTheRole(MtgMeetingType type, string role)
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        session.Db.Add(WithChairman(Meetings.New(dueDep: null, type: type)));

        var exception = await session.RefusedAsync("MTG_MEETING_NO_RESPONSIBLE");

        Assert.Equal($"Не указано подразделение: {role}", exception.Message);
    }

    [Fact]
    public async Task MeetingWithoutChairmanIsRefused()
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        // Without WithChairman the meeting has no chairman participant.
        session.Db.Add(Meetings.New());

        var exception = await session.RefusedAsync("MTG_MEETING_CHAIRMAN_NOT_FOUND");

        Assert.Equal("Не указан председатель заседания", exception.Message);
    }

    [Fact]
    public async Task ApproverMustBeAPersonAndApprovalDateHaveNoTime()
    {
        // 0.1. is seeded with IsNode 0 and 0.1.5. with IsNode 1; only the latter is accepted as
        // approver.
        _host.Seed(new Department { Due = "0.1.", IsNode = 0 }, new Department { Due = "0.1.5.", IsNode = 1 });
        using var session = _host.Open(Users.Of(1, "0.1."));
        var meeting = Meetings.With("0.1.", "0.1.");
        meeting.ApproveDuePerson = "0.1.";
        session.Db.Add(meeting);
        // The same tracked meeting stays pending in one session, so each attempt below retries the
        // add after changing fields.
        Assert.Contains("Утверждающее лицо", await session.FailureAsync());

        meeting.ApproveDuePerson = "0.1.5.";
        meeting.ApprovePerson = null;
        // A time of 10:30 fails on the approval date, while midnight of the same day saves.
        meeting.ApproveDate = new DateTime(2026, 12, 1, 10, 30, 0);
        Assert.Contains("Дата утверждения", await session.FailureAsync());

        meeting.ApproveDate = new DateTime(2026, 12, 1);
        await session.SaveAsync();
    }

    /// <summary>
    /// Type 3 requires the document name and type 7 the issue text; each case leaves the required
    /// value null.
    /// </summary>
    [Theory]
    [InlineData(3L, null, "Текст", "Наименование документа")]
    [InlineData(7L, "Документ", null, "Текст вопроса")]
    public async Task IssueNeedsItsDocumentNameOrItsText(long type, string documentName, string text, string fieldName)
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        var meeting = Meetings.With("0.1.", "0.1.");
        session.Db.AddRange(meeting, new MtgIssue
            { MtgMeeting = meeting, IsnMtgIssueType = type, DocumentName = documentName, IssueText = text });

        Assert.Contains(fieldName, await session.FailureAsync());
    }

    /// <summary>
    /// Each entry is both a key of the parts dictionary below and the suffix of its key property,
    /// as in IsnMtgIssue.
    /// </summary>
    public static TheoryData<string> Parts =>
    [
        nameof(MtgParticipant), nameof(MtgArMeetingValue), nameof(MtgMeetingRubric), nameof(MtgIssue),
        nameof(MtgIssueDecision), nameof(MtgIssueRubric), nameof(MtgInvited), nameof(MtgCoinvited),
        nameof(MtgOpinion), nameof(MtgLink)
    ];

    [Theory]
    [MemberData(nameof(Parts))]
    public async Task ChangingAPartOfAStoredMeetingNeedsReadRights(string part)
    {
        // Responsible 0.1., chairman 0.2.; both users below sit outside these departments.
        var meeting = Meetings.With("0.1.", "0.2.");
        var issue = new MtgIssue { MtgMeeting = meeting, IssueText = "Вопрос" };
        var parts = new Dictionary<string, object>
        {
            [nameof(MtgParticipant)] = meeting.MtgParticipants.First(),
            [nameof(MtgArMeetingValue)] = new MtgArMeetingValue { MtgMeeting = meeting },
            [nameof(MtgMeetingRubric)] = new MtgMeetingRubric { MtgMeeting = meeting },
            [nameof(MtgIssue)] = issue,
            [nameof(MtgIssueDecision)] = new MtgIssueDecision { MtgIssue = issue },
            [nameof(MtgIssueRubric)] = new MtgIssueRubric { MtgIssue = issue },
            [nameof(MtgInvited)] = new MtgInvited { MtgIssue = issue, MtgMeeting = meeting },
            [nameof(MtgCoinvited)] = new MtgCoinvited { MtgIssue = issue },
            [nameof(MtgOpinion)] = new MtgOpinion { MtgIssue = issue },
            [nameof(MtgLink)] = new MtgLink { MtgMeeting = meeting, OwnerKind = "meeting", Name = "Ссылка" }
        };
        _host.Seed([meeting, .. parts.Values]);
        // The stranger's view on 0.9. and edit on 0.8. touch none of the meeting's departments, so
        // they are refused.
        var stranger = Users.Of(2, "0.9.");
        _host.Grant(stranger, AbsoluteRightDelo.ViewEvents, "0.9.");
        _host.Grant(stranger, AbsoluteRightDelo.EditEvents, "0.8.");
        var reader = Users.Of(3, "0.5.");
        // Edit rights on the chairman's 0.2. alone let this reader change the parts.
        _host.Grant(reader, AbsoluteRightDelo.EditEvents, "0.2.");

        foreach (var (user, allowed) in new[] { (stranger, false), (reader, true) })
        {
            using var session = _host.Open(user);
            // The part is looked up by its runtime type and a key read through "Isn" plus the part
            // name, then marked Modified to force an update without any field change.
            var entity = await session.Db.FindAsync(parts[part].GetType(), ((IKeyedEntity)parts[part])["Isn" + part]);
            session.Db.Entry(entity!).State = EntityState.Modified;
            if (allowed)
                await session.SaveAsync();
            else
                await session.RefusedAsync("MTG_MEETING_NO_READ_RIGHT");
        }
    }

    [Theory]
    [InlineData("0.1.", default(MtgMeetingType), null)]
    [InlineData("0.2.", default(MtgMeetingType), null)]
    [InlineData("0.3.", default(MtgMeetingType), "«Секретарь» или «Председатель»")]
    [InlineData("0.3.", MtgMeetingType.Event, "«Ответственный» или «Организатор»")]
    public async Task DeletingAMeetingNeedsEditRightsOfTheResponsibleOrTheChairman(string editDue,
        MtgMeetingType type, string refusal)
    {
        // Responsible 0.1., chairman 0.2., plus a plain participant 0.3.; edit rights on 0.1. or
        // 0.2. allow deletion, on 0.3. they do not.
        var meeting = Meetings.With("0.1.", "0.2.", type);
        meeting.MtgParticipants.Add(new MtgParticipant { DueDl = "0.3." });
        _host.Seed(meeting);
        var user = Users.Of(1, "0.1.");
        // View rights on 0. are granted in every case, so only the edit department varies between
        // cases.
        _host.Grant(user, AbsoluteRightDelo.ViewEvents, "0.");
        _host.Grant(user, AbsoluteRightDelo.EditEvents, editDue);
        using var session = _host.Open(user);
        session.Db.Remove((await session.Db.FindAsync<MtgMeeting>(meeting.IsnMtgMeeting))!);

        if (refusal == null)
        {
            await session.SaveAsync();
            Assert.Empty(session.Db.Set<MtgMeeting>());
        }
        else
        {
            // The refusal message ends with the role pair that fits the meeting type.
            Assert.EndsWith(refusal, (await session.RefusedAsync("MTG_MEETING_NO_DELETE_RIGHT")).Message);
        }
    }

    [Fact]
    public async Task DeletingAMeetingWhoseResponsibleWasRemovedRestsOnTheChairman()
    {
        var meeting = WithChairman(Meetings.New());
        _host.Seed(meeting);
        // User 1 with edit on 0.3. is refused; user 2 with edit on the chairman's 0.1.2. deletes
        // the meeting, each in a fresh session.
        foreach (var (isn, editDue, allowed) in new[] { (1, "0.3.", false), (2, "0.1.2.", true) })
        {
            var user = Users.Of(isn, "0.1.");
            _host.Grant(user, AbsoluteRightDelo.ViewEvents, "0.");
            _host.Grant(user, AbsoluteRightDelo.EditEvents, editDue);
            using var session = _host.Open(user);
            session.Db.Remove((await session.Db.FindAsync<MtgMeeting>(meeting.IsnMtgMeeting))!);
            if (allowed)
                await session.SaveAsync();
            else
                await session.RefusedAsync("MTG_MEETING_NO_DELETE_RIGHT");
        }
        // A separate session for user 0 in 0. checks that no meeting is left.
        using var check = _host.Open(Users.Of(0, "0."));
        Assert.Empty(check.Db.Set<MtgMeeting>());
    }

    public void Dispose() => _host.Dispose();
}
