/*
 * Holds one meeting's session values, tied to that meeting through IsnMtgMeeting, which
 * MtgDataContext maps as the foreign key of the MtgMeeting navigation.
 */
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Значения реквизитов заседания: созыв, номер и дата начала сессии.
    /// </summary>
    public interface IMtgArMeetingValue : IKeyedEntity
    {
        long IsnMtgArMeetingValue { get; set; }
        long IsnMtgMeeting { get; set; }
        IMtgMeeting MtgMeeting { get; set; }
        /// <summary>
        /// Each session value is nullable, so a row may leave any of them unset.
        /// </summary>
        long? SesConvocation { get; set; }
        long? SesNumber { get; set; }
        DateTime? SesBegDate { get; set; }
    }

    public class MtgArMeetingValue : KeyedEntity, IMtgArMeetingValue
    {
        public long IsnMtgArMeetingValue { get; set; }
        public long IsnMtgMeeting { get; set; }
        public IMtgMeeting MtgMeeting { get; set; }
        public long? SesConvocation { get; set; }
        public long? SesNumber { get; set; }
        public DateTime? SesBegDate { get; set; }
    }
}
