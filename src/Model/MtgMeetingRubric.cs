/*
 * Records one rubric of a meeting; its required IsnMtgMeeting is mapped by MtgDataContext as the
 * foreign key of MtgMeeting, so every rubric belongs to a meeting.
 */
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Рубрика заседания.
    /// </summary>
    public interface IMtgMeetingRubric : IKeyedEntity
    {
        long IsnMtgMeetingRubric { get; set; }
        long IsnMtgMeeting { get; set; }
        IMtgMeeting MtgMeeting { get; set; }
    }

    public class MtgMeetingRubric : KeyedEntity, IMtgMeetingRubric
    {
        public long IsnMtgMeetingRubric { get; set; }
        public long IsnMtgMeeting { get; set; }
        public IMtgMeeting MtgMeeting { get; set; }
    }
}
