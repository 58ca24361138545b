/*
 * Records an opinion on an issue, in the order that Ordernum gives. Sign holds the key of a
 * delo_blob row, and SignContents turns it into a handle that the blob accessors read.
 */
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Мнение по вопросу; его подпись хранится в delo_blob под ключом Sign.
    /// </summary>
    public interface IMtgOpinion : IKeyedEntity
    {
        long IsnMtgOpinion { get; set; }
        long? IsnMtgIssue { get; set; }
        IMtgIssue MtgIssue { get; set; }
        long? Ordernum { get; set; }
        long? Sign { get; set; }
        BlobHandle SignContents { get; }
    }

    public class MtgOpinion : KeyedEntity, IMtgOpinion
    {
        public long IsnMtgOpinion { get; set; }
        public long? IsnMtgIssue { get; set; }
        public IMtgIssue MtgIssue { get; set; }
        public long? Ordernum { get; set; }
        public long? Sign { get; set; }
        /// <summary>
        /// Null when Sign is null; otherwise a new handle on each read, for example Sign 42 gives a
        /// handle whose IsnBlob is 42.
        /// </summary>
        public BlobHandle SignContents => Sign.HasValue ? new BlobHandle(Sign.Value) : null;
    }
}
