/*
 * Registers which query rights checker serves which meeting entity types. MtgQueryRightsChecker is
 * built for every type in its SupportedTypes set. PermissiveQueryRightsChecker gets the
 * decision-type and issue-type entities. Each item pairs a factory over the service provider and
 * user with its type list.
 */
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Meetings.Services.Rights.QueryCheckers;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Briraria.Delo.Platform.Storage.Services.Rights;
using Briraria.Delo.Platform.Storage.Services.Rights.QueryCheckers;

#nullable enable

namespace Briraria.Delo.Meetings.Services.Rights;

public class QueryRightsCheckerMapPartMtg : IQueryRightsCheckerMapPart
{
    private static readonly List<QueryRightsCheckerMapPartItem> _supportedTypes =
    [
        new(
            (provider, user) => new MtgQueryRightsChecker(provider, user),
            MtgQueryRightsChecker.SupportedTypes
        ),
        new(
            (provider, user) => new PermissiveQueryRightsChecker(provider, user),
            [
                typeof(IMtgDecisionType),
                typeof(IMtgIssueType),
            ]
        ),
    ];

    public IReadOnlyList<QueryRightsCheckerMapPartItem> SupportedTypes => _supportedTypes;
}
