/*
 * Defines an issue-type classifier entry holding only its key, which is a negative temporary value
 * until it is saved.
 */
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Тип вопроса (справочник).
    /// </summary>
    public interface IMtgIssueType : IKeyedEntity
    {
        long IsnMtgIssueType { get; set; }
    }

    public class MtgIssueType : KeyedEntity, IMtgIssueType
    {
        public long IsnMtgIssueType { get; set; }
    }
}
