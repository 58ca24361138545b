/*
 * Decides what the current user may do with one meeting and its attached files. CanReadAsync loads
 * the meeting's participants and grants reading when the user holds ViewEvents or EditEvents for
 * some participant's DueDl. It caches that outcome in _canReadRight for the life of the instance.
 * The file overrides allow reading, tie copying to the base read check, and refuse adding,
 * deleting, editing, locking, signing and sign checking.
 */
using System.Diagnostics.CodeAnalysis;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Security;

namespace Briraria.Delo.Meetings.Services.Security;

public class MtgMeetingSecurityService : RefFileSecurityServiceBase
{
    private readonly UserRightsHelperService _userRightsHelper;
    private readonly IMtgMeeting _mtgMeeting;
    private readonly DataContextHelperService _dataContextHelper;

    /// <summary>
    /// Закешированнное значение проверки прав доступа.
    /// СОБЛЮДАТЬ ОСТОРОЖНОСТЬ! Не использовать, если возможно изменение состава участников!
    /// </summary>
    private bool? _canReadRight;

    /// <summary>
    /// The same DataContextHelperService goes to the base class and is kept here for loading
    /// participants.
    /// </summary>
    public MtgMeetingSecurityService(DataContextHelperService dataContextHelper,
        UserRightsHelperService userRightsHelper,
        IMtgMeeting mtgMeeting)
        : base(dataContextHelper)
    {
        _dataContextHelper = dataContextHelper;
        _userRightsHelper = userRightsHelper;
        _mtgMeeting = mtgMeeting;
    }

    public async Task<bool> CanReadAsync(CancellationToken cancellationToken = default)
    {
        // HasValue is tested, not Value, so a cached false is returned as well as a cached true.
        if (_canReadRight.HasValue)
        {
            return _canReadRight.Value;
        }

        var participants = await _dataContextHelper.GetCollectionAsync(_mtgMeeting, m => m.MtgParticipants,
            cancellationToken: cancellationToken);

        foreach (var mtgParticipant in participants)
        {
            // Participants with a null or empty DueDl are skipped without a rights call;
            // EditEvents is asked only when ViewEvents is false. Example: DueDl "0.1." with
            // ViewEvents false and EditEvents true grants reading.
            var hasRight = !string.IsNullOrEmpty(mtgParticipant.DueDl)
                           && (await _userRightsHelper.HasDeloRightForAsync(AbsoluteRightDelo.ViewEvents,
                                       mtgParticipant.DueDl,
                                       cancellationToken: cancellationToken)
                               || await _userRightsHelper.HasDeloRightForAsync(AbsoluteRightDelo.EditEvents,
                                   mtgParticipant.DueDl,
                                   cancellationToken: cancellationToken));

            if (hasRight)
            {
                // The first matching participant ends the loop, so the remaining participants are
                // not checked.
                _canReadRight = true;
                return true;
            }
        }

        // An empty participant list, or one with no match, yields false, which is cached like a
        // positive result.
        _canReadRight = false;
        return false;
    }

    protected override Task<bool> CanAddFileInnerAsync([DisallowNull]string category, CancellationToken cancellationToken = default)
    {
        // Adding files is refused for every category.
        return Task.FromResult(false);
    }

    protected override Task<bool> CanReadFileInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default)
    {
        // Reading files adds no restriction of its own at this level.
        return Task.FromResult(true);
    }

    protected override Task<bool> CanDeleteFileInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }

    protected override Task<bool> CanCopyFileInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default)
    {
        // Copying is allowed exactly when the base class's CanReadFileAsync allows reading this
        // file.
        return base.CanReadFileAsync(refFile, cancellationToken);
    }

    protected override Task<bool> CanEditFileContentInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }

    protected override Task<bool> CanEditFileDescriptionInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }

    protected override Task<bool> CanEditFileLockFlagInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }

    protected override Task<bool> CanSignFileInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }

    protected override Task<bool> CanCheckSignFileInnerAsync(IRefFile refFile, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }
}
