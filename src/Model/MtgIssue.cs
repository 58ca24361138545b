/*
 * Defines an agenda issue of a meeting. A nested issue stores its parent's key in IsnParentIssue.
 * Decisions, rubrics, invited, co-invited and opinions refer to an issue by IsnMtgIssue.
 */
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Вопрос повестки заседания; вложенный вопрос указывает на родительский.
    /// </summary>
    public interface IMtgIssue : IKeyedEntity
    {
        long? IsnMtgIssue { get; set; }
        long IsnMtgMeeting { get; set; }
        IMtgMeeting MtgMeeting { get; set; }
        long? IssueNum { get; set; }
        long? IsnParentIssue { get; set; }
        long? IsnMtgIssueType { get; set; }
        string DocumentName { get; set; }
        string IssueText { get; set; }
        /// <summary>
        /// Starts as an empty list and is the inverse of MtgOpinion.MtgIssue, so opinions added
        /// here get this issue's key on save.
        /// </summary>
        ICollection<IMtgOpinion> MtgOpinions { get; set; }
        /// <summary>
        /// Has no setter and is ignored by the model; it starts empty and carries links only in
        /// memory.
        /// </summary>
        List<IMtgLink> MtgLinks { get; }
    }

    public class MtgIssue : KeyedEntity, IMtgIssue
    {
        public long? IsnMtgIssue { get; set; }
        public long IsnMtgMeeting { get; set; }
        public IMtgMeeting MtgMeeting { get; set; }
        public long? IssueNum { get; set; }
        public long? IsnParentIssue { get; set; }
        public long? IsnMtgIssueType { get; set; }
        public string DocumentName { get; set; }
        public string IssueText { get; set; }
        public ICollection<IMtgOpinion> MtgOpinions { get; set; } = new List<IMtgOpinion>();
        public List<IMtgLink> MtgLinks { get; } = new();
    }
}
