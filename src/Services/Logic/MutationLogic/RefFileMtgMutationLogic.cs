using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Delo.Meetings.Extensions;
using Briraria.Delo.Meetings.Helpers;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Model.Localization;
using Briraria.Delo.Platform.Storage.Model.Properties;
using Briraria.Delo.Platform.Storage.Services.Logic.MutationLogic;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Briraria.Delo.Meetings.Services.Logic.MutationLogic
{
  /// <summary>
  /// Представляет логику обработки объекта RefFile при вставке, изменении, удалении с учетом документов собраний, связанных с объектом.
  /// </summary>
  public class RefFileMtgMutationLogic : RefFileMutationLogic
  {
    /// <summary>
    /// Собрание, к которому привязан файл.
    /// </summary>
    protected IMtgMeeting MtgMeeting;

    /// <summary>
    /// Создает новый экземпляр класса.
    /// </summary>
    /// <param name="provider">Поставщик сервисов.</param>
    /// <param name="context">Контекст выполнения операции.</param>
    public RefFileMtgMutationLogic(IServiceProvider provider, IMiddlewareContext context)
      : base(provider, context)
    {
    }

    /// <summary>
    /// Выполняет логику до основных действий над сущностью.
    /// </summary>
    /// <param name="entityEntry">Соответствующая сущности запись RefFile.</param>
    /// <param name="cancellationToken">Объект отмены задачи.</param>
    /// <returns>Задача.</returns>
    protected override async Task ApplyPreLogicAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default)
    {
      // Base pre-logic runs first so RefFile is ready before the meeting is resolved and fields
      // are overwritten.
      await base.ApplyPreLogicAsync(entityEntry, cancellationToken);

      // Получаю собрание, к которому привязан файл
      MtgMeeting = RefFile.Owner != null
        ? (IMtgMeeting)RefFile.Owner
        : await DataContextHelper.GetEntityByPrimaryKeyAsync<IMtgMeeting>(RefFile.IsnObject, cancellationToken);

      // Вид документа
      RefFile.KindDoc = 750L;

      // Вид документа для прикрепляемых файлов
      if (RefFile.IsnObject > 0)
      {
        // The reference document is set only when the meeting key is positive; for a new meeting
        // with no key yet it is filled in later by ApplyLogicReverseAsync.
        RefFile.IsnRefDoc = RefFile.IsnObject;
      }
    }

    /// <summary>
    /// Выполняет проверку прав на сущность при вставке или изменении.
    /// </summary>
    /// <param name="entityEntry">Соответствующая сущности запись RefFile.</param>
    /// <param name="cancellationToken">Объект отмены задачи.</param>
    protected override async Task CheckRightsAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default)
    {
      // The meeting stored in pre-logic is used, so this depends on ApplyPreLogicAsync having run.
      // A meeting that is being added or changed in the same operation is not checked here.
      if (!DataContext.Entry(MtgMeeting).State.HasAnyChange())
      {
        if (!await DataContextHelper.MtgMeetingSecurity(MtgMeeting).CanReadAsync(cancellationToken))
        {
          throw ErrorHelperMtg.CommonBusinessError<BusinessLogicException>("MTG_MEETING_NO_READ_RIGHT");
        }
      }
    }

    /// <summary>
    /// Выполняет логику после основных действий над сущностью.
    /// </summary>
    /// <param name="entityEntry">Соответствующая сущности запись RefFile.</param>
    /// <param name="cancellationToken">Объект отмены задачи.</param>
    /// <returns>Задача.</returns>
    protected override async Task ApplyPostLogicAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default)
    {
      // Base post-logic runs before the attribute checks, so its effects are in place when they
      // are validated.
      await base.ApplyPostLogicAsync(entityEntry, cancellationToken);

      // Only inserts and updates are validated; deletes pass with any attribute values.
      if (entityEntry.State.IsAddOrUpdate())
      {
        // Category must stay null or empty on meeting files.
        if (!string.IsNullOrEmpty(RefFile.Category))
        {
          throw new InvalidOperationException(string.Format(
            SystemErrors.COLUMN_FILLED_INVALID, Resources.RefFile_Category_name, Resources.RefFile_name));
        }

        // IsHidden, ApplyEds and SendEnabled must all be null; any value, including false, is
        // rejected.
        if (RefFile.IsHidden != null)
        {
          throw new InvalidOperationException(string.Format(
            SystemErrors.COLUMN_INVALID, Resources.RefFile_IsHidden_name, Resources.RefFile_name));
        }

        if (RefFile.ApplyEds != null)
        {
          throw new InvalidOperationException(string.Format(
            SystemErrors.COLUMN_INVALID, Resources.RefFile_ApplyEds_name, Resources.RefFile_name));
        }

        if (RefFile.SendEnabled != null)
        {
          throw new InvalidOperationException(string.Format(
            SystemErrors.COLUMN_INVALID, Resources.RefFile_SendEnabled_name, Resources.RefFile_name));
        }
      }
    }

    /// <summary>
    /// Выполняет логику обработки объекта при откате операции.
    /// </summary>
    /// <param name="cancellationToken">Объект отмены задачи.</param>
    /// <returns>Задача.</returns>
    public override async Task ApplyLogicReverseAsync(CancellationToken cancellationToken = default)
    {
      // Only applies when the base entry was an insert; assumes a base entry exists, otherwise
      // State is read on null.
      if (Entries.FirstOrDefault(p => p.IsBase).State == EntityState.Added)
      {
        // A file added together with a new meeting had no meeting key at insert time; it is linked
        // now that the meeting has one.
        if (RefFile.IsnObject == null || RefFile.IsnObject == 0)
        {
          // The file is attached so the key assignments below are saved.
          DataContext.EnsureTracked(RefFile);
          RefFile.IsnObject = MtgMeeting.IsnMtgMeeting;
          RefFile.IsnRefDoc = MtgMeeting.IsnMtgMeeting;
          // Saved at once so the link is stored before the base reverse logic runs.
          await DataContext.SaveChangesAsync(cancellationToken);
        }
      }

      await base.ApplyLogicReverseAsync(cancellationToken);
    }
  }
}
