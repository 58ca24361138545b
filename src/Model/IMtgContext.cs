/*
 * Lets code query the module's issues, links, opinions and session values through their
 * interfaces, and create a participant without naming its class.
 */
namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Данные модуля «Мои собрания».
    /// </summary>
    public interface IMtgContext
    {
        IQueryable<IMtgIssue> MtgIssues { get; }
        IQueryable<IMtgLink> MtgLinks { get; }
        IQueryable<IMtgOpinion> MtgOpinions { get; }
        IQueryable<IMtgArMeetingValue> MtgArMeetingValues { get; }

        IMtgParticipant CreateMtgParticipant();
    }
}
