using Briraria.Delo.Meetings.Model.Localization;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Extensions;
using System;

namespace Briraria.Delo.Meetings.Helpers
{
    /// <summary>
    /// Вспомогательный класс для создания исключений для собраний.
    /// </summary>
    public static class ErrorHelperMtg
    {
        /// <summary>
        /// Создать экземпляр бизнес-исключения заданного типа с информацией,
        /// заданной по умолчанию для различных бизнес-исключений системы
        /// </summary>
        /// <param name="key">Ключ типа бизнес-исключения</param>
        /// <param name="argsKeys">Аргументы для подстановки в сообщение</param>
        /// <typeparam name="E">Тип бизнес-исключения</typeparam>
        /// <returns>Экземпляр исключения с информацией, заданной по умолчанию для
        /// исключений данного ключа</returns>
        public static BusinessLogicException CommonBusinessError<E>(string key, params object[] argsKeys)
            where E : BusinessLogicException
        {
            // The resource string for the key is a composite format; argsKeys fill its {0}, {1}…
            // placeholders, so their count must match the template.
            var message = CommonBusinessErrorLocMessage(key, argsKeys);
            // E must expose a public constructor taking a single string message, otherwise
            // Activator.CreateInstance throws at run time.
            var exception = (E)Activator.CreateInstance(typeof(E), message);
            exception.SetCode(key);
            // The key is attached as the error code, so callers can match on the key rather than
            // the localized text.
            return exception;
        }

        /// <summary>
        /// Получить строку, инкапсулирующую локализованное сообщение об ошибке
        /// </summary>
        /// <param name="key">Ключ бизнес-ошибки системы</param>
        /// <param name="argsKeys">Аргументы для подстановки в сообщение</param>
        /// <returns>Локализванная строка сообщения об ошибке</returns>
        public static string CommonBusinessErrorLocMessage(string key, params object[] argsKeys)
        {
            // Lookup uses BusinessErrorsMtg.Culture, not the thread culture; a key with no
            // resource entry yields null, which string.Format rejects.
            return string.Format(BusinessErrorsMtg.ResourceManager.GetString(key, BusinessErrorsMtg.Culture), argsKeys);
        }
    }
}
