/*
 * Filters for feed queries. Each reports a Priority and whether it applies to a context, then
 * either filters an item sequence or adds query parameters.
 */
using System.Collections.Generic;

namespace EPiServer.ContentCollaboration.DataAccess.Filtering
{
    public interface IFiltering
    {
        int Priority { get;}
        bool CanFilter(FilteringContext context);
    }

    public interface IQueryableFiltering:IFiltering
    {
        IEnumerable<FeedData> Filter(FilteringContext context, IEnumerable<FeedData> items);
    }

    public interface IParameterFiltering : IFiltering
    {
        void AddFilterParameters(FilteringContext context, Dictionary<string, object> parameters);
    }
}
