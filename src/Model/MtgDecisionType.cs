/*
 * Defines one decision-type classifier entry, with a name and an optional weight; MtgDataContext
 * gives its key a negative temporary value until it is saved.
 */
using Briraria.Platform.Storage;

namespace Briraria.Delo.Meetings.Model
{
    /// <summary>
    /// Тип решения (справочник).
    /// </summary>
    public interface IMtgDecisionType : IKeyedEntity
    {
        long IsnMtgDecisionType { get; set; }
        string ClassifName { get; set; }
        long? Weight { get; set; }
    }

    public class MtgDecisionType : KeyedEntity, IMtgDecisionType
    {
        public long IsnMtgDecisionType { get; set; }
        public string ClassifName { get; set; }
        public long? Weight { get; set; }
    }
}
