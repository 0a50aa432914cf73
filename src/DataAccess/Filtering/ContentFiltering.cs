/*
 * Narrows feed queries to a single content item by adding a ContentLink parameter when the context
 * supplies a non-empty link. It runs first among parameter filters, at priority 100.
 */
using System.Collections.Generic;
using EPiServer.ServiceLocation;
using EPiServer.Core;

namespace EPiServer.ContentCollaboration.DataAccess.Filtering
{
    [ServiceConfiguration(typeof(IParameterFiltering))]
    public class ContentFiltering : IParameterFiltering
    {
        public int Priority { get { return 100; } }
        public bool CanFilter(FilteringContext context)
        {
            return !ContentReference.IsNullOrEmpty(context.ContentLink);
        }
        public void AddFilterParameters(FilteringContext context, Dictionary<string, object> parameters)
        {
            // The link is passed as its string form rather than as a ContentReference.
            parameters.Add("ContentLink", context.ContentLink.ToString());
        }
    }
}
