using System.Resources;
using Briraria.Delo.Platform.Storage.Helpers;

namespace Briraria.Delo.Meetings.Model.Helpers
{
    /// <summary>
    /// Names of the meeting entities and their fields for the platform's validation texts.
    /// </summary>
    public class ResourceManagerWrapperMtg : IResourceManagerWrapper
    {
        public ResourceManager ResourceManager => Properties.Resources.ResourceManager;
    }
}
