/*
 * Adds the meeting entities to the platform's DataContext. The IMtgContext sets are typed views
 * over EF Core sets. OnModelCreating ties each dependent entity to its principal through one
 * helper. Link lists and a link's Owner stay out of the model, so only IsnOwner and OwnerKind
 * record where a link belongs. Classifier keys start as negative values from one shared counter,
 * which EF Core treats as temporary.
 */
using Briraria.Delo.Platform.Storage.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ValueGeneration;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// The platform's data context with the meeting tables. Keys are the Isn{Class} properties.
    /// </summary>
    public class MtgDataContext : DataContext, IMtgContext
    {
        public MtgDataContext(DbContextOptions<MtgDataContext> options) : base(options)
        {
        }

        /// <summary>
        /// Each set is returned as its interface, so callers query without the concrete class while
        /// the query still runs against that entity's table.
        /// </summary>
        public IQueryable<IMtgIssue> MtgIssues => Set<MtgIssue>();
        public IQueryable<IMtgLink> MtgLinks => Set<MtgLink>();
        public IQueryable<IMtgOpinion> MtgOpinions => Set<MtgOpinion>();
        public IQueryable<IMtgArMeetingValue> MtgArMeetingValues => Set<MtgArMeetingValue>();

        /// <summary>
        /// The new participant is not tracked; it is saved only once it is added to a meeting or to
        /// the context.
        /// </summary>
        public IMtgParticipant CreateMtgParticipant() => new MtgParticipant();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The platform's own mapping runs first; the calls below only add the meeting
            // relations on top of it.
            base.OnModelCreating(modelBuilder);
            // The approver is a Department, keyed by ApproveDuePerson, with no collection on the
            // Department side.
            BelongsTo<MtgMeeting, Department>(modelBuilder, nameof(MtgMeeting.ApprovePerson), nameof(MtgMeeting.ApproveDuePerson));
            // Only participants and opinions name an inverse collection; every other relation here
            // leaves its principal with no collection to load.
            BelongsTo<MtgParticipant, MtgMeeting>(modelBuilder, nameof(MtgParticipant.MtgMeeting), nameof(MtgParticipant.IsnMtgMeeting),
                nameof(MtgMeeting.MtgParticipants));
            BelongsTo<MtgArMeetingValue, MtgMeeting>(modelBuilder, nameof(MtgArMeetingValue.MtgMeeting), nameof(MtgArMeetingValue.IsnMtgMeeting));
            BelongsTo<MtgMeetingRubric, MtgMeeting>(modelBuilder, nameof(MtgMeetingRubric.MtgMeeting), nameof(MtgMeetingRubric.IsnMtgMeeting));
            BelongsTo<MtgIssue, MtgMeeting>(modelBuilder, nameof(MtgIssue.MtgMeeting), nameof(MtgIssue.IsnMtgMeeting));
            BelongsTo<MtgIssueDecision, MtgIssue>(modelBuilder, nameof(MtgIssueDecision.MtgIssue), nameof(MtgIssueDecision.IsnMtgIssue));
            BelongsTo<MtgIssueRubric, MtgIssue>(modelBuilder, nameof(MtgIssueRubric.MtgIssue), nameof(MtgIssueRubric.IsnMtgIssue));
            BelongsTo<MtgInvited, MtgIssue>(modelBuilder, nameof(MtgInvited.MtgIssue), nameof(MtgInvited.IsnMtgIssue));
            // An invited entry belongs to an issue through a nullable key and to a meeting through
            // a required key.
            BelongsTo<MtgInvited, MtgMeeting>(modelBuilder, nameof(MtgInvited.MtgMeeting), nameof(MtgInvited.IsnMtgMeeting));
            BelongsTo<MtgCoinvited, MtgIssue>(modelBuilder, nameof(MtgCoinvited.MtgIssue), nameof(MtgCoinvited.IsnMtgIssue));
            BelongsTo<MtgOpinion, MtgIssue>(modelBuilder, nameof(MtgOpinion.MtgIssue), nameof(MtgOpinion.IsnMtgIssue),
                nameof(MtgIssue.MtgOpinions));
            // IsnOwner holds the key of a meeting, an issue or a participant, as OwnerKind says.
            BelongsTo<MtgLink, MtgMeeting>(modelBuilder, nameof(MtgLink.MtgMeeting), nameof(MtgLink.IsnOwner));
            // The link's file is a platform RefFile, joined through the nullable IsnRefFile.
            BelongsTo<MtgLink, RefFile>(modelBuilder, nameof(MtgLink.RefFile), nameof(MtgLink.IsnRefFile));
            // Ignored members are neither stored nor loaded, so these lists and Owner hold links
            // only in memory.
            modelBuilder.Entity<MtgLink>().Ignore(nameof(MtgLink.Owner));
            modelBuilder.Entity<MtgMeeting>().Ignore(nameof(MtgMeeting.MtgLinks));
            modelBuilder.Entity<MtgIssue>().Ignore(nameof(MtgIssue.MtgLinks));
            modelBuilder.Entity<MtgParticipant>().Ignore(nameof(MtgParticipant.MtgLinks));
            // Classifier keys come from the sequence that GenerationLogicTypesMtg names, set when saved.
            modelBuilder.Entity<MtgDecisionType>().Property(t => t.IsnMtgDecisionType).HasValueGenerator<TemporaryKeyGenerator>();
            // Issue types use the same generator and so the same counter: two new classifiers in
            // one process get -1 and then -2, whatever their type.
            modelBuilder.Entity<MtgIssueType>().Property(t => t.IsnMtgIssueType).HasValueGenerator<TemporaryKeyGenerator>();
        }

        /// <summary>
        /// Maps TDependent's navigation to one TPrincipal, keyed by foreignKey; with inverse null,
        /// WithMany adds no collection to the principal. For example, BelongsTo&lt;MtgIssue,
        /// MtgMeeting&gt; with MtgMeeting and IsnMtgMeeting points each issue at one meeting.
        /// </summary>
        private static void BelongsTo<TDependent, TPrincipal>(ModelBuilder modelBuilder, string navigation,
            string foreignKey, string inverse = null) where TDependent : class =>
            modelBuilder.Entity<TDependent>().HasOne(typeof(TPrincipal), navigation).WithMany(inverse)
                .HasForeignKey(foreignKey);

        /// <summary>
        /// Keys of new records until the save sets them.
        /// </summary>
        private class TemporaryKeyGenerator : ValueGenerator<long>
        {
            /// <summary>
            /// Static, so every generator instance and every context in the process share it; it is
            /// never reset.
            /// </summary>
            private static long _last;

            /// <summary>
            /// Marks each generated value as temporary, so EF Core does not take it as the final
            /// key.
            /// </summary>
            public override bool GeneratesTemporaryValues => true;

            /// <summary>
            /// Interlocked keeps the decrement atomic across threads: from 0 it gives -1, then -2,
            /// so temporary keys are negative and do not repeat.
            /// </summary>
            public override long Next(EntityEntry entry) => Interlocked.Decrement(ref _last);
        }
    }
}
