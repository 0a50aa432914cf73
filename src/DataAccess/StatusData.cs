/*
 * A CommentData variant for status messages. It sets FeedType to Status, passes
 * FeedData.VirtualRoot as the first base argument and can carry lists of users and user groups.
 */
using System;
using System.Collections.Generic;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [Serializable]
    public class StatusData : CommentData
    {
        public StatusData()
            : base()
        { }

        /// <summary>
        /// Leaves Users and UserGroups null.
        /// </summary>
        public StatusData(string statusMessage, EPiServer.Core.ContentReference contentLink) : this(statusMessage, contentLink, null, null) { }

        public StatusData(string statusMessage, EPiServer.Core.ContentReference contentLink, IEnumerable<string> users, IEnumerable<string> userGroups)
            : base(FeedData.VirtualRoot, statusMessage, contentLink)
        {
            FeedType = FeedTypes.Status;
            Users = users;
            UserGroups = userGroups;
        }
    }
}
