/*
 * Cleanup step run after an activity: CanWork selects it and Priority orders it, lowest first.
 */
using System.Threading.Tasks;
using EPiServer.ContentCollaboration.DataAccess;

namespace EPiServer.ContentCollaboration.Core
{
    internal interface IActivityCleaner
    {
        Task Clean();
        int Priority { get;}
        bool CanWork(FeedData activityFeedItem, ContentEventArgs contentEventArgs);
    }
}
