/*
 * Records one decision on an issue; its nullable IsnMtgIssue is mapped by MtgDataContext as the
 * foreign key of MtgIssue, so a decision may stand without an issue.
 */
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Решение по вопросу.
    /// </summary>
    public interface IMtgIssueDecision : IKeyedEntity
    {
        long IsnMtgIssueDecision { get; set; }
        long? IsnMtgIssue { get; set; }
        IMtgIssue MtgIssue { get; set; }
    }

    public class MtgIssueDecision : KeyedEntity, IMtgIssueDecision
    {
        public long IsnMtgIssueDecision { get; set; }
        public long? IsnMtgIssue { get; set; }
        public IMtgIssue MtgIssue { get; set; }
    }
}
