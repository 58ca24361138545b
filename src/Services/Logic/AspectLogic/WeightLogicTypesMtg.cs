/*
 * Describes how ordering weights are grouped for three entity types: meeting opinions by Ordernum,
 * decision types by Weight, and reference files by Ordernum. Each WeightParamsRecord pairs a
 * property name with an async query. The query returns the sibling entities that share the
 * ordering with the changed entry, excluding the entry itself. The opinion and file records also
 * carry a predicate telling whether two entities fall in the same group, and the file record adds
 * a further check on the entry.
 */
using System;
using System.Collections.Generic;
using Briraria.Delo.Meetings.Constants;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Logic.AspectLogic;
using System.Linq;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Services.Logic.AspectLogic
{
    internal class WeightLogicTypesMtg : IWeightLogicTypes
    {
        private static readonly Dictionary<Type, List<WeightParamsRecord>> _supportedTypes = new Dictionary<Type, List<WeightParamsRecord>>
        {
            {
                typeof(IMtgOpinion), new List<WeightParamsRecord>
                {
                    new WeightParamsRecord
                        (nameof(IMtgOpinion.Ordernum), async (dch, entry, ct) =>
                        {
                            var entity = (IMtgOpinion)entry.Entity;
                            var mtgIssue = await dch.GetEntityFromReferenceAsync<IMtgOpinion, IMtgIssue>(entity, p => p.MtgIssue, ct);
                            var mtgOpinions = await dch.GetCollectionAsync(mtgIssue, p => p.MtgOpinions, ct);
                            // Siblings are the other opinions of the same issue. The issue is
                            // loaded through the opinion's reference, its opinion collection is
                            // fetched, and the current opinion is removed by key.
                            return mtgOpinions.Where(p => p.IsnMtgOpinion != entity.IsnMtgOpinion);
                        },
                        (obj1, obj2) => ((IMtgOpinion) obj1).IsnMtgIssue == ((IMtgOpinion) obj2).IsnMtgIssue && ((IMtgOpinion) obj1).IsnMtgIssue != null || 
                            ((IMtgOpinion) obj1).MtgIssue == ((IMtgOpinion) obj2).MtgIssue)
                }
            },
            {
                typeof(IMtgDecisionType), new List<WeightParamsRecord>
                {
                    new WeightParamsRecord
                    (nameof(IMtgDecisionType.Weight), async (dch, entry, ct) =>
                    {
                        var mtgDecisionTypes = await dch.GetTableAsync<IMtgDecisionType>(ct, CacheUse.CacheWithRefresh);
                        // The whole decision type table is the group, fetched with
                        // CacheWithRefresh. The entry is excluded both by key and by reference
                        // identity.
                        return mtgDecisionTypes.Where(p => p.IsnMtgDecisionType != ((IMtgDecisionType) entry.Entity).IsnMtgDecisionType && p != entry.Entity);
                    })
                }
            },
            {
                typeof(IRefFile), new List<WeightParamsRecord>
                {
                    new WeightParamsRecord
                    (nameof(IRefFile.Ordernum), async (dch, entry, ct) =>
                    {
                        var refFile = (IRefFile)entry.Entity;
                        var parentObjKey = "";
                        IKeyedEntity mtgMeeting = null;
                        // Only files of the meeting file type get siblings; any other file type
                        // returns an empty list before any loading happens.
                        if (refFile.RefFileType == RefFileTypeMtg.RefFileMtg)
                        {
                            parentObjKey = nameof(IMtgMeeting.IsnMtgMeeting);
                            // A meeting already attached as MainOwner is used directly; otherwise
                            // it is fetched by IsnObject.
                            if (refFile.MainOwner is IMtgMeeting meeting)
                            {
                                mtgMeeting = meeting;
                            }
                            else
                            {
                                 mtgMeeting = await dch.GetEntityByPrimaryKeyAsync<IMtgMeeting>(refFile.IsnObject, ct);
                            }
                        }
                        else
                        {
                            return new List<IKeyedEntity>();
                        }

                        // KindDoc must have a value here, or .Value throws.
                        var refFiles = await dch.GetMainRefFileListAsync(mtgMeeting, parentObjKey, refFile.KindDoc.Value, ct);
                        return refFiles.Where(p => p.IsnRefFile != refFile.IsnRefFile);
                    },
                    (obj1, obj2) =>
                        ((IRefFile) obj1).IsnRefDoc == ((IRefFile) obj2).IsnRefDoc &&
                        ((IRefFile) obj1).KindDoc == ((IRefFile) obj2).KindDoc,
                    (dataContext, entry) => {
                        // Returns false for meeting files and true for every other file type.
                        var refFile = (IRefFile)entry.Entity;
                        if (refFile.RefFileType == RefFileTypeMtg.RefFileMtg)
                            return false;

                        return true;
                    })
                }
            }
        };

        public Dictionary<Type, List<WeightParamsRecord>> SupportedTypes => _supportedTypes;
    }
}
