/*
 * Records one rubric of an issue; its nullable IsnMtgIssue is mapped by MtgDataContext as the
 * foreign key of MtgIssue, so a rubric may stand without an issue.
 */
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Рубрика вопроса.
    /// </summary>
    public interface IMtgIssueRubric : IKeyedEntity
    {
        long IsnMtgIssueRubric { get; set; }
        long? IsnMtgIssue { get; set; }
        IMtgIssue MtgIssue { get; set; }
    }

    public class MtgIssueRubric : KeyedEntity, IMtgIssueRubric
    {
        public long IsnMtgIssueRubric { get; set; }
        public long? IsnMtgIssue { get; set; }
        public IMtgIssue MtgIssue { get; set; }
    }
}
