namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Вид заседания; для мероприятия не нужен председатель. Only the values the module names.
    /// </summary>
    public enum MtgMeetingType
    {
        Event = 1
    }

    /// <summary>
    /// Статус заседания; the module names none of its values.
    /// </summary>
    public enum MtgMeetingStatus
    {
    }

    /// <summary>
    /// Роль участника заседания.
    /// </summary>
    public enum MtgParticipantRoleType
    {
        Chairman = 1,
        Responsible = 2
    }
}
