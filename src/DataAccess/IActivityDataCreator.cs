/*
 * Creator that accepts a content event and activity type and builds the activity data.
 */
namespace EPiServer.ContentCollaboration.DataAccess
{
    public interface IActivityDataCreator
    {
        bool Accepted(ContentEventArgs arg, string activityType);
        ActivityDataBase CreateInstance(ContentEventArgs arg, string activityType);
    }
}
