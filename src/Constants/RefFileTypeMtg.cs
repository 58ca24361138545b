/*
 * Holds a single numeric constant, RefFileMtg, set to 11.
 */
namespace Briraria.Delo.Meetings.Constants
{
    public class RefFileTypeMtg
    {
        public const long RefFileMtg = 11;
    }
}
