/*
 * Exposes the content collaboration configuration section as two read-only models: global comment
 * and feed options, and SignalR connection settings. Every property reads
 * ContentCollaborationSection.Instance on each access, so nothing is captured when a model is
 * constructed.
 */
using EPiServer.ContentCollaboration.Configuration;

namespace EPiServer.ContentCollaboration
{
    public class GlobalSettingsModel
    {
        public bool AllowToEditAndDeleteComments
        {
            get
            {
                return ContentCollaborationSection.Instance.AllowToEditAndDeleteComments;
            }
        }

        public bool ClearFeedWhenDeleteVersions
        {
            get
            {
                return ContentCollaborationSection.Instance.ClearFeedWhenDeleteVersions;
            }
        }
    }

    /// <summary>
    /// Holds no state, so a shared static instance still returns whatever the section holds at read
    /// time.
    /// </summary>
    public class SignalrSettingsModel
    {
        public string Url
        {
            get
            {
                return ContentCollaborationSection.Instance.SignalrSettings.Url;
            }
        }

        public bool JsonP
        {
            get
            {
                return ContentCollaborationSection.Instance.SignalrSettings.JsonP;
            }
        }

        public string ContentType
        {
            get
            {
                return ContentCollaborationSection.Instance.SignalrSettings.ContentType;
            }
        }
    }
}
