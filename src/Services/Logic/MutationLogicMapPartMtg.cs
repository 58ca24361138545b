/*
 * Registers which mutation logic class handles each meeting-related entity interface. Each item
 * pairs one or more interfaces with a selector that returns the logic type for a given object.
 * Meeting and classifier entities always get their own logic. Reference files get the meeting file
 * logic only when their RefFileType equals RefFileTypeMtg.RefFileMtg, and DeniedMutationLogic
 * otherwise. For IRefFileEds and IRefFileAccess, the selector first loads the parent IRefFile
 * through its RefFile reference, with cache use allowed, and applies the same type test.
 */
using Briraria.Delo.Meetings.Constants;
using Briraria.Delo.Meetings.Services.Logic.MutationLogic;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Logic;
using Briraria.Delo.Platform.Storage.Services.Logic.MutationLogic;
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Services.Logic;

internal class MutationLogicMapPartMtg : IMutationLogicMapPart
{
    /// <summary>
    /// The list is static and built once, so every instance exposes the same entries in the same
    /// order.
    /// </summary>
    public IReadOnlyList<MutationLogicMapPartItem> SupportedTypes => _supportedTypes;

    /// <summary>
    /// Сопоставление интерфейсов которые могут кинуть logic exception с их типами логиков
    /// </summary>
    private static readonly List<MutationLogicMapPartItem> _supportedTypes = new List<MutationLogicMapPartItem>
    {
        new MutationLogicMapPartItem(
            _ => typeof(MtgMeetingMutationLogic),
            MtgMeetingMutationLogic.SupportedTypes),

        new MutationLogicMapPartItem(
            _ => typeof(MtgClassifMutationLogic),
            MtgClassifMutationLogic.SupportedTypes.Keys),

        new MutationLogicMapPartItem(
            obj => ((IRefFile)obj).RefFileType == RefFileTypeMtg.RefFileMtg
                ? typeof(RefFileMtgMutationLogic)
                : typeof(DeniedMutationLogic),
            typeof(IRefFile)),

        new MutationLogicMapPartItem(
            async (obj, dch, ct) => 
                (await dch.GetEntityFromReferenceAsync<IRefFileEds, IRefFile>(
                    (IRefFileEds)obj, p => p.RefFile, ct, CacheUse.Allow)).RefFileType == RefFileTypeMtg.RefFileMtg
                ? typeof(RefFileEdsMtgMutationLogic) 
                : typeof(DeniedMutationLogic),
            typeof(IRefFileEds)),

        new MutationLogicMapPartItem(
            async (obj, dch, ct) => 
                (await dch.GetEntityFromReferenceAsync<IRefFileAccess, IRefFile>(
                    (IRefFileAccess)obj, p => p.RefFile, ct, CacheUse.Allow)).RefFileType == RefFileTypeMtg.RefFileMtg
                    ? typeof(RefFileAccessMtgMutationLogic)
                    : typeof(DeniedMutationLogic),
            typeof(IRefFileAccess))
    };
}
