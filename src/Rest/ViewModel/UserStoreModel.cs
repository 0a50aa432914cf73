/*
 * One entry in the users store result, either a membership user or a role marked by IsGroup.
 */
namespace EPiServer.ContentCollaboration.Rest.ViewModel
{
    public class UserStoreModel
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public bool IsOnline { get; set; }
        public bool IsGroup { get; set; }
    }
}
