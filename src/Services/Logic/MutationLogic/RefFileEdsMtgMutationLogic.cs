using System;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Delo.Meetings.Extensions;
using Briraria.Delo.Meetings.Helpers;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Services.Logic.MutationLogic;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Briraria.Delo.Meetings.Services.Logic.MutationLogic
{
  /// <summary>
  /// Логика обработки объекта RefFileEds при вставке, изменении, удалении с учетом документов собраний, связанных с объектом.
  /// </summary>
  public class RefFileEdsMtgMutationLogic : RefFileEdsMutationLogic
  {
    /// <summary>
    /// Создает новый экземпляр класса.
    /// </summary>
    /// <param name="provider">Поставщик сервисов.</param>
    /// <param name="context">Контекст выполнения операции.</param>
    public RefFileEdsMtgMutationLogic(IServiceProvider provider, IMiddlewareContext context)
      : base(provider, context)
    {
    }

    /// <summary>
    /// Выполняет проверку прав на сущность при вставке или изменении.
    /// </summary>
    /// <param name="entityEntry">Соответствующая сущности запись RefFileEds.</param>
    /// <param name="cancellationToken">Объект отмены задачи.</param>
    protected override async Task CheckRightsAsync(EntityEntry entityEntry, CancellationToken cancellationToken = default)
    {
      // The owning meeting comes from the navigation when it is loaded, otherwise it is looked up
      // by IsnObject; the cast assumes the owner is a meeting.
      IMtgMeeting mtgMeeting = RefFile.Owner != null
        ? (IMtgMeeting)RefFile.Owner
        : await DataContextHelper.GetEntityByPrimaryKeyAsync<IMtgMeeting>(RefFile.IsnObject, cancellationToken);

      // The read check runs only when neither the meeting nor the parent file is itself being
      // changed in this operation; in that case their own logic is relied on instead.
      if (!DataContext.Entry(mtgMeeting).State.HasAnyChange() && !RefFileState.HasAnyChange())
      {
        // A signature may change only if the user can read the meeting; otherwise a business error
        // is raised.
        if (!await DataContextHelper.MtgMeetingSecurity(mtgMeeting).CanReadAsync(cancellationToken))
        {
          throw ErrorHelperMtg.CommonBusinessError<BusinessLogicException>("MTG_MEETING_NO_READ_RIGHT");
        }
      }
    }
  }
}
