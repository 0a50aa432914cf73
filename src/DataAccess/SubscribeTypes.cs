/*
 * Scope: every language, one language, or one version until published.
 */
namespace EPiServer.ContentCollaboration.DataAccess
{
    public enum SubscribeTypes
    {
        None = 0,
        All = 1,
        LanguageOnly = 2,
        VersionUntilPublished = 3
    }
}
