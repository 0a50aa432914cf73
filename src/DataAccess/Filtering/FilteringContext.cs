/*
 * Criteria that the filter services inspect in CanFilter to decide whether, and how, to narrow
 * GetChildren results.
 */
using System.Collections.Generic;
using EPiServer.Core;

namespace EPiServer.ContentCollaboration.DataAccess.Filtering
{
    public class FilteringContext
    {
        public ContentReference ContentLink {get; set;}
        public IEnumerable<string> Users  {get;set;}
        public FeedTypes TypeIdentifier { get; set; }
    }
}
