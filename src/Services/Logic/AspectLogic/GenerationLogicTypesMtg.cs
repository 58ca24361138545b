/*
 * Declares, for the key generation aspect, the sequence name seq_classif and the two meeting
 * classifier types with the key property each one uses.
 */
using System.Collections.Generic;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Services.Logic.AspectLogic;
using Briraria.Delo.Platform.Storage.Services;
using System.Threading.Tasks;
using System.Threading;
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Services.Logic.AspectLogic
{
    internal class GenerationLogicTypesMtg : IGenerationLogicTypes
    {
        public string SeqName => "seq_classif";
        private static readonly Dictionary<System.Type, string> _supportedTypes = new Dictionary<System.Type, string>
        {
            {typeof(IMtgIssueType), "IsnMtgIssueType"},
            {typeof(IMtgDecisionType), "IsnMtgDecisionType"}
        };

        public Dictionary<System.Type, string> SupportedTypes => _supportedTypes;

        /// <summary>
        /// A null value here means no extra action is supplied for either type.
        /// </summary>
        public Dictionary<System.Type, System.Func<IKeyedEntity, DataContextHelperService, CancellationToken, Task>> AdditionalActions => null;
    }
}
