/*
 * Defines a meeting or event together with its approver and participants. Issues, rubrics, session
 * values, invited entries and links point to a meeting through IsnMtgMeeting, and the meeting has
 * no collections for them. MtgLinks carries links only in memory.
 */
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Заседание (или мероприятие).
    /// </summary>
    public interface IMtgMeeting : IKeyedEntity
    {
        long IsnMtgMeeting { get; set; }
        /// <summary>
        /// A new meeting has MeetingType 0, which names no member; only Event (1) is named.
        /// </summary>
        MtgMeetingType MeetingType { get; set; }
        /// <summary>
        /// Nullable, so a meeting may have no status; the enum names no values, so any status is a
        /// number cast to the type.
        /// </summary>
        MtgMeetingStatus? MeetingStatus { get; set; }
        string MeetingNum { get; set; }
        string Name { get; set; }

        /// <summary>
        /// Подразделение секретаря (ответственного за мероприятие).
        /// </summary>
        string DueDep { get; set; }

        /// <summary>
        /// Foreign key of ApprovePerson, a Department; it is null when no approver is set.
        /// </summary>
        string ApproveDuePerson { get; set; }
        IDepartment ApprovePerson { get; set; }
        DateTime? ApproveDate { get; set; }
        /// <summary>
        /// Starts empty and is the inverse of MtgParticipant.MtgMeeting, so participants added here
        /// get the meeting's key on save.
        /// </summary>
        ICollection<IMtgParticipant> MtgParticipants { get; set; }

        /// <summary>
        /// Links added to the meeting in this save; not stored as a collection.
        /// </summary>
        List<IMtgLink> MtgLinks { get; }
    }

    public class MtgMeeting : KeyedEntity, IMtgMeeting
    {
        public long IsnMtgMeeting { get; set; }
        public MtgMeetingType MeetingType { get; set; }
        public MtgMeetingStatus? MeetingStatus { get; set; }
        public string MeetingNum { get; set; }
        public string Name { get; set; }
        public string DueDep { get; set; }
        public string ApproveDuePerson { get; set; }
        public IDepartment ApprovePerson { get; set; }
        public DateTime? ApproveDate { get; set; }
        public ICollection<IMtgParticipant> MtgParticipants { get; set; } = new List<IMtgParticipant>();
        public List<IMtgLink> MtgLinks { get; } = new();
    }
}
