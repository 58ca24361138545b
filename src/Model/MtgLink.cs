using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Ссылка заседания, вопроса или участника (OwnerKind) на документ, проект или файл.
    /// </summary>
    public interface IMtgLink : IKeyedEntity
    {
        long IsnMtgLink { get; set; }
        string OwnerKind { get; set; }
        long? IsnOwner { get; set; }

        /// <summary>
        /// The owner while the link is being saved; not stored.
        /// </summary>
        IKeyedEntity Owner { get; set; }

        /// <summary>
        /// The owner when it is a meeting.
        /// </summary>
        IMtgMeeting MtgMeeting { get; set; }

        string Name { get; set; }
        string KindLink { get; set; }
        long? IsnRefDoc { get; set; }
        long? KindDoc { get; set; }
        long? IsnRefFile { get; set; }
        IRefFile RefFile { get; set; }
    }

    public class MtgLink : KeyedEntity, IMtgLink
    {
        public long IsnMtgLink { get; set; }
        public string OwnerKind { get; set; }
        public long? IsnOwner { get; set; }
        public IKeyedEntity Owner { get; set; }
        public IMtgMeeting MtgMeeting { get; set; }
        public string Name { get; set; }
        public string KindLink { get; set; }
        public long? IsnRefDoc { get; set; }
        public long? KindDoc { get; set; }
        public long? IsnRefFile { get; set; }
        public IRefFile RefFile { get; set; }
    }
}
