/*
 * Declares one async operation that returns a zip file stream for a meeting, given its key.
 */
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Briraria.Delo.Meetings.Services.Summons
{
    public interface IMtgSummonsService
    {
        Task<FileStreamResult> GetZipAsync(long meetingIsn);
    }
}
