/*
 * Registers the meeting decision type as the only document type for protocol field generation,
 * paired with the Decision fill mode, and exposes it through SupportedTypes.
 */
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Constants;
using Briraria.Delo.Platform.Storage.Services.Logic.AspectLogic;
using System;
using System.Collections.Generic;

namespace Briraria.Delo.Bpm.Services.Logic.AspectLogic
{
    /// <summary>
    /// Типы документов, поддерживающих функцию ProtocolFieldsGenerationLogic
    /// </summary>
    internal class ProtocolFieldsGenerationLogicTypesMtg : IProtocolFieldsGenerationLogicTypes
    {
        /// <summary>
        /// Static, so every instance returns the same dictionary, which has IMtgDecisionType as its
        /// one key.
        /// </summary>
        private static readonly Dictionary<Type, ProtocolFieldsGenerationFillMode> _supportedTypes = new()
        {
            { typeof(IMtgDecisionType), ProtocolFieldsGenerationFillMode.Decision}
        };

        public Dictionary<Type, ProtocolFieldsGenerationFillMode> SupportedTypes => _supportedTypes;
    }
}
