/*
 * Records a department or official taking part in one meeting under a role; its required
 * IsnMtgMeeting ties it to the meeting's MtgParticipants collection.
 */
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Участник заседания: подразделение или должностное лицо в своей роли.
    /// </summary>
    public interface IMtgParticipant : IKeyedEntity
    {
        long IsnMtgParticipant { get; set; }
        long IsnMtgMeeting { get; set; }
        IMtgMeeting MtgMeeting { get; set; }
        string DueDl { get; set; }
        /// <summary>
        /// Nullable; Chairman (1) and Responsible (2) are the only named roles, and RoleName gives
        /// the role's wording.
        /// </summary>
        MtgParticipantRoleType? RoleType { get; set; }
        string RoleName { get; set; }
        List<IMtgLink> MtgLinks { get; }
    }

    public class MtgParticipant : KeyedEntity, IMtgParticipant
    {
        public long IsnMtgParticipant { get; set; }
        public long IsnMtgMeeting { get; set; }
        public IMtgMeeting MtgMeeting { get; set; }
        public string DueDl { get; set; }
        public MtgParticipantRoleType? RoleType { get; set; }
        public string RoleName { get; set; }
        /// <summary>
        /// Has no setter and is ignored by the model; it starts empty and carries links only in
        /// memory.
        /// </summary>
        public List<IMtgLink> MtgLinks { get; } = new();
    }
}
