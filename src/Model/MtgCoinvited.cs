/*
 * Records one co-invited entry for an issue; its nullable IsnMtgIssue is mapped by MtgDataContext
 * as the foreign key of MtgIssue, so an entry may stand without an issue.
 */
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Соприглашённый по вопросу.
    /// </summary>
    public interface IMtgCoinvited : IKeyedEntity
    {
        long IsnMtgCoinvited { get; set; }
        long? IsnMtgIssue { get; set; }
        IMtgIssue MtgIssue { get; set; }
    }

    public class MtgCoinvited : KeyedEntity, IMtgCoinvited
    {
        public long IsnMtgCoinvited { get; set; }
        public long? IsnMtgIssue { get; set; }
        public IMtgIssue MtgIssue { get; set; }
    }
}
