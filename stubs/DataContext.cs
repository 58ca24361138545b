// Stand-in for the platform's data context over SQLite, with the host's save entry: correctors,
// key generation, mutation logic in the registered order, order numbers, uniqueness, EF's save
// and the reverse logic.
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Middlewares;
using Briraria.Delo.Platform.Storage.Model.Localization;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Logic;
using Briraria.Delo.Platform.Storage.Services.Logic.AspectLogic;
using Briraria.Delo.Platform.Storage.Services.Logic.Correctors;
using Briraria.Delo.Platform.Storage.Services.Logic.MutationLogic;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob.BlobUris;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Platform.Storage.Model
{
    public class DataContext : DbContext, IDataContext
    {
        /// <summary>
        /// One sequence for the keys of all tables: a link finds its owner by IsnOwner alone.
        /// </summary>
        public const string CommonSequence = "seq_common";

        public DataContext(DbContextOptions options) : base(options)
        {
            // Logic reads a deleted record's children before the save.
            ChangeTracker.CascadeDeleteTiming = CascadeTiming.OnSaveChanges;
            ChangeTracker.DeleteOrphansTiming = CascadeTiming.OnSaveChanges;
        }

        public IQueryable<IRefFile> RefFiles => Set<RefFile>();

        public DbSet<DeloBlob> DeloBlobs => Set<DeloBlob>();

        public DbSet<UserDep> UserDeps => Set<UserDep>();

        /// <summary>
        /// The records of the entity class that implements T.
        /// </summary>
        public IQueryable<T> AsQueryable<T>() where T : class =>
            (IQueryable<T>)typeof(DbContext).GetMethod(nameof(Set), Type.EmptyTypes)!
                .MakeGenericMethod(EntityClrType(typeof(T))).Invoke(this, null)!;

        public Type EntityClrType(Type type) =>
            Model.GetEntityTypes().Single(e => type.IsAssignableFrom(e.ClrType)).ClrType;

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder) =>
            configurationBuilder.Conventions.Add(_ => new IsnKeyConvention());

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<RefFile>().Ignore(f => f.Owner).Ignore(f => f.MainOwner);
            modelBuilder.Entity<RefFileEds>().HasOne(typeof(RefFile), nameof(RefFileEds.RefFile)).WithMany()
                .HasForeignKey(nameof(RefFileEds.IsnRefFile));
            modelBuilder.Entity<RefFileAccess>().HasOne(typeof(RefFile), nameof(RefFileAccess.RefFile)).WithMany()
                .HasForeignKey(nameof(RefFileAccess.IsnRefFile));
            modelBuilder.Entity<Department>().HasKey(d => d.Due);
            modelBuilder.Entity<UserDep>().HasKey(d => new { d.IsnLclassif, d.FuncNum, d.Due });
            modelBuilder.Entity<DeloBlob>(b =>
            {
                b.ToTable("delo_blob").HasKey(x => x.IsnBlob);
                b.Property(x => x.IsnBlob).HasColumnName("isn_blob");
                b.Property(x => x.Contents).HasColumnName("contents");
                b.Property(x => x.Extension).HasColumnName("extension");
            });
        }

        public long NextSequenceValue(string name)
        {
            Database.OpenConnection();
            try
            {
                using var command = Database.GetDbConnection().CreateCommand();
                command.CommandText =
                    "CREATE TABLE IF NOT EXISTS delo_seq (name TEXT PRIMARY KEY, value INTEGER NOT NULL); " +
                    "INSERT INTO delo_seq (name, value) VALUES ($name, 1) " +
                    "ON CONFLICT (name) DO UPDATE SET value = value + 1 RETURNING value";
                var parameter = command.CreateParameter();
                parameter.ParameterName = "$name";
                parameter.Value = name;
                command.Parameters.Add(parameter);
                return (long)command.ExecuteScalar()!;
            }
            finally
            {
                Database.CloseConnection();
            }
        }

        /// <summary>
        /// The bytes that a DbUri points at; table and column names come from code, values are
        /// parameters.
        /// </summary>
        public async Task<byte[]?> ReadBlobAsync(DbUri uri, CancellationToken cancellationToken = default)
        {
            await Database.OpenConnectionAsync(cancellationToken);
            try
            {
                await using var command = Database.GetDbConnection().CreateCommand();
                command.CommandText = $"SELECT \"{uri.ColumnName}\" FROM \"{uri.TableName}\" WHERE " +
                                      string.Join(" AND ", uri.PKColumns.Select((c, i) => $"\"{c}\" = $p{i}"));
                for (var i = 0; i < uri.PKValues.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = $"$p{i}";
                    parameter.Value = uri.PKValues[i];
                    command.Parameters.Add(parameter);
                }

                return await command.ExecuteScalarAsync(cancellationToken) as byte[];
            }
            finally
            {
                await Database.CloseConnectionAsync();
            }
        }

        /// <summary>
        /// The host's save entry.
        /// </summary>
        public async Task<int> SaveChangesAsync(IServiceProvider provider, IMiddlewareContext context)
        {
            var cancellationToken = context.CancellationToken;
            var helper = provider.GetRequiredService<DataContextHelperService>();
            var correctors = provider.GetServices<IPolymorphicCorrector>().ToList();
            foreach (var entry in ChangeTracker.Entries().ToList())
                foreach (var corrector in correctors)
                    await corrector.FixPolymorphicKindAsync(entry, helper, cancellationToken);

            var changed = ChangeTracker.Entries().Where(e => e.State.HasAnyChange()).ToList();
            foreach (var generation in provider.GetServices<IGenerationLogicTypes>())
                foreach (var entry in changed.Where(e => e.State == EntityState.Added))
                    if (generation.SupportedTypes.TryGetValue(entry.Entity.GetDataContextMainInterface(), out var key))
                        ((IKeyedEntity)entry.Entity)[key] = NextSequenceValue(generation.SeqName);
            foreach (var entry in changed)
                foreach (var corrector in correctors)
                    await corrector.FixPolymorphicKeyAsync(entry, cancellationToken);

            var logics = await CreateLogicsAsync(provider, context, helper, changed, cancellationToken);
            foreach (var (entry, logic) in logics)
                await logic.ApplyLogicAsync(entry, cancellationToken);
            await ApplyWeightsAsync(provider, helper, changed, cancellationToken);
            Validate(provider, changed);

            var result = await SaveChangesAsync(cancellationToken);
            foreach (var (_, logic) in logics)
                await logic.ApplyLogicReverseAsync(cancellationToken);
            return result;
        }

        private static async Task<List<(EntityEntry Entry, BaseMutationLogic Logic)>> CreateLogicsAsync(
            IServiceProvider provider, IMiddlewareContext context, DataContextHelperService helper,
            List<EntityEntry> changed, CancellationToken cancellationToken)
        {
            var items = provider.GetServices<IMutationLogicMapPart>().SelectMany(p => p.SupportedTypes).ToList();
            var order = provider.GetServices<MutationLogicOrderMapPartBase>().SelectMany(p => p.EntitiesOrder)
                .ToDictionary(o => o.Key, o => o.Value);
            var logics = new List<(long Order, EntityEntry Entry, BaseMutationLogic Logic)>();
            foreach (var entry in changed)
            {
                var type = entry.Entity.GetDataContextMainInterface();
                var item = items.FirstOrDefault(i => i.Types.Contains(type));
                if (item == null)
                    continue;
                var logicType = await item.SelectLogicTypeAsync(entry.Entity, helper, cancellationToken);
                logics.Add((order.GetValueOrDefault(type, long.MaxValue), entry,
                    (BaseMutationLogic)Activator.CreateInstance(logicType, provider, context)!));
            }

            return logics.OrderBy(l => l.Order).Select(l => (l.Entry, l.Logic)).ToList();
        }

        /// <summary>
        /// A new record without an order number gets the next one after its siblings and after the
        /// new records of its group numbered before it.
        /// </summary>
        private async Task ApplyWeightsAsync(IServiceProvider provider, DataContextHelperService helper,
            List<EntityEntry> changed, CancellationToken cancellationToken)
        {
            var added = changed.Where(e => e.State == EntityState.Added).ToList();
            foreach (var weights in provider.GetServices<IWeightLogicTypes>())
                foreach (var entry in added)
                {
                    var type = entry.Entity.GetDataContextMainInterface();
                    if (!weights.SupportedTypes.TryGetValue(type, out var records))
                        continue;
                    var entity = (IKeyedEntity)entry.Entity;
                    foreach (var record in records.Where(r => entity[r.PropertyName] == null && r.Skip?.Invoke(this, entry) != true))
                    {
                        var group = added.Where(e => e != entry && e.Entity.GetDataContextMainInterface() == type)
                            .Select(e => (IKeyedEntity)e.Entity)
                            .Where(e => record.IsSameGroup?.Invoke(e, entity) ?? true);
                        var siblings = await record.GetSiblingsAsync(helper, entry, cancellationToken);
                        entity[record.PropertyName] = siblings.Concat(group).Select(s => s[record.PropertyName])
                            .OfType<object>().Select(v => Convert.ToInt64(v)).DefaultIfEmpty(0).Max() + 1;
                    }
                }
        }

        private void Validate(IServiceProvider provider, List<EntityEntry> changed)
        {
            foreach (var validation in provider.GetServices<IValidationLogicTypes>())
                foreach (var entry in changed.Where(e => e.State.IsAddOrUpdate()))
                {
                    if (!validation.SupportedTypes.TryGetValue(entry.Entity.GetDataContextMainInterface(), out var info))
                        continue;
                    var entity = (IKeyedEntity)entry.Entity;
                    string Normalize(object? value)
                    {
                        var text = value?.ToString() ?? "";
                        text = info.Trim ? text.Trim() : text;
                        return info.IgnoreCase ? text.ToUpperInvariant() : text;
                    }

                    if (info.Query(this).AsEnumerable().Any(o => !Equals(o[info.KeyName], entity[info.KeyName])
                            && info.UniqueFields.All(f => Normalize(o[f]) == Normalize(entity[f]))))
                        throw new BusinessLogicException(string.Format(SystemErrors.VALUE_NOT_UNIQUE,
                            string.Join(", ", info.MessageFields.Select(f => entity[f]))));
                }
        }
    }

    /// <summary>
    /// A class with a property Isn{ClassName} takes it as its key, drawn from the common sequence.
    /// </summary>
    internal class IsnKeyConvention : IEntityTypeAddedConvention
    {
        public void ProcessEntityTypeAdded(IConventionEntityTypeBuilder entityTypeBuilder,
            IConventionContext<IConventionEntityTypeBuilder> context)
        {
            var name = "Isn" + entityTypeBuilder.Metadata.ClrType.Name;
            if (entityTypeBuilder.Metadata.ClrType.GetProperty(name) != null)
                entityTypeBuilder.PrimaryKey([name])!.Metadata.Properties[0].Builder
                    .HasValueGenerator(typeof(CommonSequenceValueGenerator));
        }
    }

    internal class CommonSequenceValueGenerator : ValueGenerator<long>
    {
        public override bool GeneratesTemporaryValues => false;

        public override long Next(EntityEntry entry) =>
            ((DataContext)entry.Context).NextSequenceValue(DataContext.CommonSequence);
    }
}
