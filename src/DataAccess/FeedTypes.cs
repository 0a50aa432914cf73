/*
 * Feed kinds with bit values 1, 2 and 4; All is 0.
 */
namespace EPiServer.ContentCollaboration.DataAccess
{
    public enum FeedTypes
    {
        All = 0,
        Status = 1,
        Activity = 2,
        Comment = 4
    }
}
