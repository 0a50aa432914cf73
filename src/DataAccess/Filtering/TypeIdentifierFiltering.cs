/*
 * Adds a FeedType equality parameter to feed queries, at priority 300, when the context names a
 * feed type.
 */
using System.Collections.Generic;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.DataAccess.Filtering
{
    [ServiceConfiguration(typeof(IParameterFiltering))]
    public class TypeIdentifierFiltering : IParameterFiltering
    {
        public int Priority { get { return 300;} }
        public bool CanFilter(FilteringContext context)
        {
            // The zero value of FeedTypes counts as "no filter", so the member with that value can
            // never be requested here.
            return context.TypeIdentifier != default(FeedTypes);
        }

        public void AddFilterParameters(FilteringContext context, Dictionary<string, object> parameters)
        {
            parameters.Add("FeedType", context.TypeIdentifier);
        }
    }
}
