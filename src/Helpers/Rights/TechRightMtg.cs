using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Services;

namespace Briraria.Delo.Meetings.Helpers.Rights
{
    /// <summary>
    /// Специфичная информация для проверок прав доступа к приложению "Мои собрания"
    /// </summary>
    public sealed class TechRightMtg : TechRightBase
    {
        /// <summary>
        /// Stays null until Init runs, so MtgDecisionType returns null before then.
        /// </summary>
        private static TechRightMtg _mtgDecisionType;

        /// <summary>
        /// Private constructor keeps the set of instances limited to those created in Init.
        /// </summary>
        private TechRightMtg(int right)
            : base(right, false, false)
        {
        }

        /// <summary>
        /// Метод для инициализации данного класса (для вызова после инициализации Platform.TechRight)
        /// </summary>
        public static void Init()
        {
            // Calling Init again replaces the instance with a new one carrying the same right
            // value.
            _mtgDecisionType = new TechRightMtg(61);
        }

        public static TechRightBase MtgDecisionType
        {
            get { return _mtgDecisionType; }
        }
    }
}
