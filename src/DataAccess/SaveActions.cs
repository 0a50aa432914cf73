/*
 * Kind of save passed to repositories; new activities use Save.
 */
namespace EPiServer.ContentCollaboration.DataAccess
{
    public enum SaveActions
    {
        None,
        Save,
        Update,
        Delete
    }
}
