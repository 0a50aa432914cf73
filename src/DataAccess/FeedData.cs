using System;
using EPiServer.Data.Dynamic;
using EPiServer.Core;
using System.Collections.Generic;

namespace EPiServer.ContentCollaboration.DataAccess
{
    /// <summary>
    /// A value class holds all the information of a feeditem
    /// </summary>
    [Serializable]
    [EPiServerDataStore(AutomaticallyRemapStore = true, AutomaticallyCreateStore = true)]
    public class FeedData
    {
        /// <summary>
        /// Fixed value, so every run and process gets the same Guid.
        /// </summary>
        public static readonly Guid VirtualRoot = new Guid("6F31B1E0-55C1-48E0-A771-BF415DC601CE");
        public Guid Id { get; set; }
        /// <summary>
        /// Indexed properties can be used as filters in store queries; the unindexed ones cannot do
        /// so efficiently.
        /// </summary>
        [EPiServerDataIndex]
        public Guid ParentFeedId { get; set; }
        /// <summary>
        /// Current users
        /// </summary>
        [EPiServerDataIndex]
        public IEnumerable<string> Users {get; set;}
        /// <summary>
        /// Current user group
        /// </summary>
        public IEnumerable<string> UserGroups {get; set;}
        /// <summary>
        /// The type of the current feed, it could be Status, Comment or Activity
        /// </summary>
        [EPiServerDataIndex]
        public FeedTypes FeedType { get; set; }
        /// <summary>
        /// The current feeded content link
        /// </summary>
        [EPiServerDataIndex]
        public ContentReference ContentLink { get; set; }
        public string ContentName { get; set; }
        /// <value>The language.</value>
        public string Language { get; set; }
        /// <summary>
        /// Activity type
        /// </summary>
        public string ActivityType { get; set; }
        /// <summary>
        /// Indexed because UserFiltering matches it against the context's user list.
        /// </summary>
        [EPiServerDataIndex]
        public String CreatedBy { get; set; }
        /// <summary>
        /// Created Date
        /// </summary>
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// Kept separately from CreatedDate, so an item can carry a later update time than its
        /// creation.
        /// </summary>
        public DateTime LastUpdateDate {get;set;}
        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Plain counter that the store does not maintain itself.
        /// </summary>
        public int CommentNumber { get; set; }
    }
}
