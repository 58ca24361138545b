// Stand-in for the platform's Delo model (Briraria.Delo.Platform.Storage.Model): the data context
// interface and the platform records that the meetings module reads and writes.
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Delo.Platform.Storage.Model
{
    public interface IDataContext
    {
        IQueryable<IRefFile> RefFiles { get; }

        DbSet<DeloBlob> DeloBlobs { get; }

        DbSet<UserDep> UserDeps { get; }
    }

    public interface IRefFile : IKeyedEntity
    {
        long IsnRefFile { get; set; }
        long? RefFileType { get; set; }
        long? IsnObject { get; set; }
        long? IsnRefDoc { get; set; }
        long? KindDoc { get; set; }
        long? Ordernum { get; set; }
        long? IsnFileType { get; set; }
        string? Name { get; set; }
        string? Description { get; set; }
        string? Category { get; set; }
        long? IsHidden { get; set; }
        long? ApplyEds { get; set; }
        long? SendEnabled { get; set; }

        /// <summary>
        /// The record the file is attached to, while it is being saved.
        /// </summary>
        IKeyedEntity? Owner { get; set; }

        IKeyedEntity? MainOwner { get; set; }

        /// <summary>
        /// The file's contents: the delo_blob row with the file's key.
        /// </summary>
        BlobHandle Contents { get; }
    }

    public class RefFile : KeyedEntity, IRefFile
    {
        public long IsnRefFile { get; set; }
        public long? RefFileType { get; set; }
        public long? IsnObject { get; set; }
        public long? IsnRefDoc { get; set; }
        public long? KindDoc { get; set; }
        public long? Ordernum { get; set; }
        public long? IsnFileType { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Category { get; set; }
        public long? IsHidden { get; set; }
        public long? ApplyEds { get; set; }
        public long? SendEnabled { get; set; }
        public IKeyedEntity? Owner { get; set; }
        public IKeyedEntity? MainOwner { get; set; }
        public BlobHandle Contents => new(IsnRefFile);
    }

    /// <summary>
    /// A record that belongs to a file.
    /// </summary>
    public interface IRefFilePart : IKeyedEntity
    {
        IRefFile RefFile { get; set; }
    }

    /// <summary>
    /// A signature of a file.
    /// </summary>
    public interface IRefFileEds : IRefFilePart;

    public class RefFileEds : KeyedEntity, IRefFileEds
    {
        public long IsnRefFileEds { get; set; }
        public long IsnRefFile { get; set; }
        public IRefFile RefFile { get; set; } = null!;
    }

    /// <summary>
    /// An access entry of a file.
    /// </summary>
    public interface IRefFileAccess : IRefFilePart;

    public class RefFileAccess : KeyedEntity, IRefFileAccess
    {
        public long IsnRefFileAccess { get; set; }
        public long IsnRefFile { get; set; }
        public IRefFile RefFile { get; set; } = null!;
    }

    /// <summary>
    /// A registered document.
    /// </summary>
    public interface IDocRc : IKeyedEntity
    {
        long IsnDoc { get; set; }
        long? KindDoc { get; set; }
    }

    public class DocRc : KeyedEntity, IDocRc
    {
        public long IsnDoc { get; set; }
        public long? KindDoc { get; set; }
    }

    /// <summary>
    /// A document project.
    /// </summary>
    public interface IPrjRc : IKeyedEntity
    {
        long IsnPrj { get; set; }
    }

    public class PrjRc : KeyedEntity, IPrjRc
    {
        public long IsnPrj { get; set; }
    }

    /// <summary>
    /// A department (IsNode 0) or a person of the department classifier.
    /// </summary>
    public interface IDepartment : IKeyedEntity
    {
        long? IsNode { get; set; }
    }

    public class Department : KeyedEntity, IDepartment
    {
        public string Due { get; set; } = null!;
        public long? IsNode { get; set; }
    }

    /// <summary>
    /// A right (FuncNum) of a user on a department and all below it (Due is a prefix).
    /// </summary>
    public class UserDep
    {
        public long IsnLclassif { get; set; }
        public long FuncNum { get; set; }
        public string Due { get; set; } = null!;
    }

    public class DeloBlob
    {
        public long IsnBlob { get; set; }
        public byte[]? Contents { get; set; }
        public string? Extension { get; set; }
    }
}
