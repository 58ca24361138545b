/*
 * Checks how meeting links get and resolve their owner. The save fills a link's owner kind and key
 * from whichever meeting, issue or participant collection holds it, and the helper maps a stored
 * link back to its meeting. A link without owner kind does not resolve, an issue link needs a
 * name, and annex links are refused unless the meeting has a protocol or program link, stored or
 * added in the same save. The constructor seeds one meeting with one issue and grants user 1 view
 * rights on 0.1.
 */
using Briraria.Delo.Meetings.Extensions;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Platform.Storage;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Delo.Meetings.Tests;

/// <summary>
/// Links of meetings, issues and participants.
/// </summary>
public class MeetingLinkTests : IDisposable
{
    private readonly TestHost _host = new();
    private readonly MtgMeeting _meeting = Meetings.With("0.1.", "0.1.");
    private readonly MtgIssue _issue;

    public MeetingLinkTests()
    {
        _issue = new MtgIssue { MtgMeeting = _meeting, IssueText = "Вопрос" };
        _host.Seed(_meeting, _issue);
        _host.Grant(Users.Of(1, "0.1."), AbsoluteRightDelo.ViewEvents, "0.1.");
    }

    [Fact]
    public async Task LinkOfANewMeetingGetsItsOwnerAfterTheSave()
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        var meeting = Meetings.With("0.1.", "0.1.");
        // The link goes both into the meeting's collection, which ties it to its owner, and into
        // the context, which puts it in the save.
        var link = new MtgLink { KindLink = "protocol" };
        meeting.MtgLinks.Add(link);
        session.Db.AddRange(meeting, link);

        await session.SaveAsync();

        var stored = await session.Db.Set<MtgLink>().AsNoTracking().SingleAsync();
        // The owner key can only be the meeting's generated key, known after the save.
        Assert.Equal((Constants.MtgLinkOwnerKind.Meeting, meeting.IsnMtgMeeting), (stored.OwnerKind, stored.IsnOwner));
    }

    [Theory]
    [InlineData("meeting")]
    [InlineData("issue")]
    [InlineData("participant")]
    public async Task LinkTakesItsOwnersKindAndKeyAndResolvesToTheMeeting(string ownerKind)
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        // The participant is the first stored one, from the seeded meeting; the cast gives the
        // switch arms a common type.
        var owner = ownerKind switch
        {
            "meeting" => await session.Db.FindAsync<MtgMeeting>(_meeting.IsnMtgMeeting),
            "issue" => await session.Db.FindAsync<MtgIssue>(_issue.IsnMtgIssue),
            _ => (IKeyedEntity)await session.Db.Set<MtgParticipant>().FirstAsync()
        };
        var link = new MtgLink { Name = "Ссылка", KindLink = "protocol" };
        ((List<IMtgLink>)owner!["MtgLinks"]!).Add(link);
        session.Db.Add(link);

        await session.SaveAsync();

        Assert.Equal(ownerKind, link.OwnerKind);
        // The key property name is built from the owner type, for example IsnMtgIssue for an
        // issue.
        Assert.Equal(owner["Isn" + owner.GetType().Name], link.IsnOwner);
        // A second session reads the link back, so resolution works from the stored owner kind and
        // key rather than the tracked object graph.
        using var reader = _host.Open(Users.Of(1, "0.1."));
        var stored = await reader.Db.FindAsync<MtgLink>(link.IsnMtgLink);
        Assert.Equal(_meeting.IsnMtgMeeting, (await reader.Helper.GetMtgMeetingFromLinkAsync(stored!)).IsnMtgMeeting);
    }

    [Fact]
    public async Task LinkWithoutOwnerKindDoesNotResolve()
    {
        using var session = _host.Open(Users.Of(1, "0.1."));

        // The key alone is not enough: without an owner kind the helper throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            session.Helper.GetMtgMeetingFromLinkAsync(new MtgLink { IsnOwner = _meeting.IsnMtgMeeting }));
    }

    [Fact]
    public async Task IssueLinkNeedsAName()
    {
        using var session = _host.Open(Users.Of(1, "0.1."));
        var issue = await session.Db.FindAsync<MtgIssue>(_issue.IsnMtgIssue);
        var link = new MtgLink { KindLink = "material" };
        issue!.MtgLinks.Add(link);
        session.Db.Add(link);

        // A material link added to an issue without a name must fail with a message naming the
        // name field.
        Assert.Contains("Наименование", await session.FailureAsync());
    }

    /// <summary>
    /// Cases: no stored link and no protocol is refused; a stored program link lets the annexes
    /// save; no stored link but a protocol added in the same save also saves.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("program", false)]
    [InlineData(null, true)]
    public async Task AnnexNeedsAProtocolOrProgramLinkOfItsMeeting(string storedKind, bool addProtocol)
    {
        if (storedKind != null)
            _host.Seed(new MtgLink { OwnerKind = "meeting", IsnOwner = _meeting.IsnMtgMeeting, KindLink = storedKind });
        using var session = _host.Open(Users.Of(1, "0.1."));
        var meeting = await session.Db.FindAsync<MtgMeeting>(_meeting.IsnMtgMeeting);
        var issue = await session.Db.FindAsync<MtgIssue>(_issue.IsnMtgIssue);
        var annexes = new[] { new MtgLink { Name = "Приложение 1", KindLink = "annex" }, new MtgLink { Name = "Приложение 2", KindLink = "annex" } };
        issue!.MtgLinks.AddRange(annexes);
        session.Db.AddRange(annexes);
        if (addProtocol)
        {
            var protocol = new MtgLink { KindLink = "protocol" };
            meeting!.MtgLinks.Add(protocol);
            session.Db.Add(protocol);
        }

        // Only the case with neither a stored kind nor an added protocol expects refusal.
        if (storedKind == null && !addProtocol)
            await session.RefusedAsync("MTG_LINK_PROTOCOL_PROGRAM_EMPTY");
        else
            await session.SaveAsync();
    }

    public void Dispose() => _host.Dispose();
}
