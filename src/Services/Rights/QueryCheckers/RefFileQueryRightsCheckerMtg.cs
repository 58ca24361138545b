/*
 * Decides query rights on reference files for the meetings module. PassWhenLinked lets a query
 * through when it is linked to an IMtgMeeting. CheckRights accepts only the meeting file type and
 * rewrites the query source before passing it.
 */
using Briraria.Delo.Meetings.Constants;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services.Rights.QueryCheckers;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Delo.Meetings.Services.Rights.QueryCheckers;

public class RefFileQueryRightsCheckerMtg : IRefFileQueryRightsChecker
{
    private readonly IDataContext _dataContext;

    private readonly IMtgContext _mtgContext;

    public RefFileQueryRightsCheckerMtg(IMtgContext mtgContext, IDataContext dataContext)
    {
        _mtgContext = mtgContext;
        _dataContext = dataContext;
    }

    public bool PassWhenLinked<T>(QueryContext<T> context)
    {
        if (context.IsLinked<IMtgMeeting>())
            return true;
        return false;
    }

    public bool CheckRights<T>(QueryContext<T> context, long refFileType)
    {
        // Any other file type returns false, and the source is left untouched.
        if (refFileType != RefFileTypeMtg.RefFileMtg)
            return false;
        // If Source is not an IQueryable<IRefFile>, the conditional chain gives null and Source is
        // set to null.
        context.Source = (context.Source as IQueryable<IRefFile>)?.ModifyQueryInsidePaging(q => q) as IQueryable<T>;
        return true;
    }
}
