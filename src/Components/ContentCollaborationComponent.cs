/*
 * Registers a shell UI component whose client widget is named in the base constructor. Its title
 * and description are looked up as localized strings under
 * /episerver/components/contentcollaboration, and sort order 100 with the cms and content
 * categories places it in the shell.
 */
using EPiServer.Shell.ViewComposition;

namespace EPiServer.ContentCollaboration.Components
{
    [Component]
    public class ContentCollaborationComponent : ComponentDefinitionBase
    {
        public ContentCollaborationComponent()
            : base("epi-contentcollaboration.component.ContentCollaboration")
        {
            LanguagePath = "/episerver/components/contentcollaboration";
            SortOrder = 100;
            Categories = new[] { "cms", "content" };
        }

        private string _title;

        public override string Title
        {
            get
            {
                // The constructor sets LanguagePath, so the localized string wins and a title set
                // through the setter is returned only once LanguagePath becomes null.
                if (LanguagePath != null)
                {
                    return LocalizationService.GetString(LanguagePath + "/title");
                }
                return this._title;
            }
            set
            {
                this._title = value;
            }
        }

        private string _description;

        public override string Description
        {
            get
            {
                if (LanguagePath != null)
                {
                    return LocalizationService.GetString(LanguagePath + "/description");
                }
                return this._description;
            }
            set
            {
                this._description = value;
            }
        }
    }
}
