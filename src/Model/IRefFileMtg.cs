namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Файл заседания (тип 11): заседание, к которому он прикреплён.
    /// </summary>
    public interface IRefFileMtg
    {
        long IsnMtgMeeting { get; }
    }
}
