/*
 * Records an entry invited to a meeting's issue. The meeting key is required but the issue key is
 * nullable, so an entry may name the meeting alone. MtgDataContext maps both keys as foreign keys.
 */
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Приглашённый на рассмотрение вопроса заседания.
    /// </summary>
    public interface IMtgInvited : IKeyedEntity
    {
        long IsnMtgInvited { get; set; }
        long? IsnMtgIssue { get; set; }
        IMtgIssue MtgIssue { get; set; }
        long IsnMtgMeeting { get; set; }
        IMtgMeeting MtgMeeting { get; set; }
    }

    public class MtgInvited : KeyedEntity, IMtgInvited
    {
        public long IsnMtgInvited { get; set; }
        public long? IsnMtgIssue { get; set; }
        public IMtgIssue MtgIssue { get; set; }
        public long IsnMtgMeeting { get; set; }
        public IMtgMeeting MtgMeeting { get; set; }
    }
}
