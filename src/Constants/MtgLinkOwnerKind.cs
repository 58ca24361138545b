namespace Briraria.Delo.Meetings.Constants
{
    /// <summary>
    /// Константы для типа владельца ссылки
    /// </summary>
    public static class MtgLinkOwnerKind
    {
        /// <summary>
        /// Собрание
        /// </summary>
        public const string Meeting = "meeting";

        /// <summary>
        /// Вопрос
        /// </summary>
        public const string Issue = "issue";

        /// <summary>
        /// Участник
        /// </summary>
        public const string Participant = "participant";
    }
}
