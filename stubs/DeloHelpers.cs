// Stand-in for the platform's helpers, rights, constants and texts
// (Briraria.Delo.Platform.Storage.Helpers, .Constants, .Model.Localization, .Model.Properties).
using System.Resources;
using Briraria.Delo.Platform.Storage.Constants;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Model.Localization;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Delo.Platform.Storage.Constants
{
    public enum LogicState
    {
        Initialized,
        Completed
    }

    public enum ExtProtOperationType
    {
        Load
    }

    public enum ProtocolFieldsGenerationFillMode
    {
        Decision
    }
}

namespace Briraria.Delo.Platform.Storage.Helpers.Rights
{
    /// <summary>
    /// Rights on departments, by the numbers of the user's department rights (UserDeps.FuncNum).
    /// </summary>
    public enum AbsoluteRightDelo
    {
        ViewEvents = 35,
        EditEvents = 36
    }

    /// <summary>
    /// A tech right, by its number.
    /// </summary>
    public abstract class TechRightBase
    {
        protected TechRightBase(int right, bool forAll, bool forAdmin) => Right = right;

        public int Right { get; }
    }
}

namespace Briraria.Delo.Platform.Storage.Helpers
{
    public static class MiddlewareHelper
    {
        public static IMiddlewareContext CreateMutationContext(DataContext dataContext, User user, bool isSystem,
            object? viewContext, IMiddlewareContext? parentContext, ExtProtOperationType operationType,
            CancellationToken cancellationToken) =>
            new MiddlewareContext
            {
                CancellationToken = cancellationToken,
                DeloContext = new DeloContext { User = user, ViewContext = viewContext }
            };
    }

    public static class ClassifHelper
    {
        public static void ClassifCheckRights(IMiddlewareContext context, TechRightBase techRight)
        {
            if (!context.GetDeloContext().User.TechRights.Contains(techRight.Right))
                throw new BusinessLogicException(string.Format(SystemErrors.NO_TECH_RIGHT, techRight.Right));
        }
    }

    /// <summary>
    /// Gives the names of an entity and its properties from a module's resources.
    /// </summary>
    public interface IResourceManagerWrapper
    {
        ResourceManager ResourceManager { get; }
    }

    /// <summary>
    /// Field checks whose texts name the field and the entity: the resources of TResources hold
    /// "{Entity}_{Property}_name" and "{Entity}_name", Entity being the interface's name without I.
    /// </summary>
    public static class ValidationHelper<TResources> where TResources : IResourceManagerWrapper, new()
    {
        public static void ValidateValueRequired<TEntity, TValue>(TValue value, string propertyName)
        {
            if (value == null || value is string text && string.IsNullOrEmpty(text))
                throw new BusinessLogicException(Message<TEntity>(SystemErrors.VALUE_REQUIRED, propertyName));
        }

        public static void ValidateDateHasNoTime<TEntity>(DateTime? value, string propertyName)
        {
            if (value.HasValue && value.Value.TimeOfDay != TimeSpan.Zero)
                throw new BusinessLogicException(Message<TEntity>(SystemErrors.DATE_HAS_TIME, propertyName));
        }

        private static string Message<TEntity>(string format, string propertyName)
        {
            var resources = new TResources().ResourceManager;
            var entity = typeof(TEntity).Name[1..];
            return string.Format(format, resources.GetString($"{entity}_{propertyName}_name"),
                resources.GetString($"{entity}_name"));
        }
    }
}

namespace Briraria.Delo.Platform.Storage.Model.Localization
{
    public static class SystemErrors
    {
        public const string DEPARTMENT_NOT_PERSON = "Поле \"{0}\" объекта \"{1}\" должно содержать должностное лицо, а не подразделение";
        public const string COLUMN_FILLED_INVALID = "Поле \"{0}\" объекта \"{1}\" не должно быть заполнено";
        public const string COLUMN_INVALID = "Недопустимое значение поля \"{0}\" объекта \"{1}\"";
        public const string VALUE_REQUIRED = "Поле \"{0}\" объекта \"{1}\" должно быть заполнено";
        public const string DATE_HAS_TIME = "Поле \"{0}\" объекта \"{1}\" должно содержать дату без времени";
        public const string VALUE_NOT_UNIQUE = "Запись со значением \"{0}\" уже существует";
        public const string NO_TECH_RIGHT = "Нет технологического права {0}";
        public const string CHANGE_DENIED = "Изменение записи запрещено";
    }
}

namespace Briraria.Delo.Platform.Storage.Model.Properties
{
    public static class Resources
    {
        public const string RefFile_name = "Файл";
        public const string RefFile_Category_name = "Категория";
        public const string RefFile_IsHidden_name = "Скрытый";
        public const string RefFile_ApplyEds_name = "Требует ЭП";
        public const string RefFile_SendEnabled_name = "Доступен для отправки";
    }
}
