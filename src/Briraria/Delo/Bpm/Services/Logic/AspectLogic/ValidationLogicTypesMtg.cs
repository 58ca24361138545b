/*
 * Registers the meeting decision type for validation logic, with how to query it and which field
 * takes part in the checks. Only SupportedTypes carries data. The additional-check and
 * classifier-join tables are null, so this registry offers neither for meetings.
 */
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Logic.AspectLogic;
using Briraria.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Delo.Bpm.Services.Logic.AspectLogic
{
    /// <summary>
    /// Типы документов, поддерживающих функцию <see cref="IValidationLogic"/>
    /// </summary>
    internal class ValidationLogicTypesMtg : IValidationLogicTypes
    {
        /// <summary>
        /// Arguments are positional: the key column name, a query factory over the data context,
        /// the ClassifName field listed twice, and two true flags whose meaning ValidationLogicInfo
        /// defines.
        /// </summary>
        private static readonly Dictionary<Type, ValidationLogicInfo> _supportedTypes = new()
        {
            {
                typeof(IMtgDecisionType),
                new ValidationLogicInfo(
                "IsnMtgDecisionType",
                 db => db.AsQueryable<IMtgDecisionType>(),
                new List<string> { nameof(IMtgDecisionType.ClassifName)},
                new List<string> { nameof(IMtgDecisionType.ClassifName) },
                true,
                true
                )
            }
        };

        public Dictionary<Type, ValidationLogicInfo> SupportedTypes => _supportedTypes;

        /// <summary>
        /// Null rather than an empty dictionary.
        /// </summary>
        public Dictionary<Type, ValidationLogicAdditionalInfo>? AdditionalCheckSupportedTypes => null;

        public Dictionary<Type, Func<DataContextHelperService, long, CancellationToken, Task<IKeyedEntity>>>? ClassifJoinSupportedTypes => null;
    }
}
