/*
 * View model for one subscription record. Initialize copies the id, content link, active flag,
 * language and the subscribe type as text. It then resolves the language's culture display name
 * and the content's name in that language.
 */
using System;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.Rest.ViewModel
{
    public class ContentSubscriptionViewModel : ViewModelBase<SubscribeMap>
    {
        public Guid Id { get; set; }

        public string ContentName { get; set; }

        public ContentReference ContentLink { get; set; }

        public bool IsActive { get; set; }

        public string SubscribeType { get; set; }

        public string LanguageName { get; set; }

        public string LanguageDisplayName { get; set; }

        public override void Initialize(SubscribeMap subscribeMap)
        {
            this.Id = subscribeMap.Id;
            this.ContentLink = subscribeMap.ContentLink;
            this.IsActive = subscribeMap.IsActive;
            this.SubscribeType = subscribeMap.SubscribeType.ToString();
            this.LanguageName = subscribeMap.Language;
            // No language gives an empty display name; otherwise the language branch is loaded by
            // name and its culture's display name is used.
            this.LanguageDisplayName = string.IsNullOrEmpty(this.LanguageName) ?
                                            string.Empty :
                                            ServiceLocator.Current.GetInstance<LanguageBranchRepository>().Load(this.LanguageName).Culture.DisplayName;

            var content = this.ContentLink.ToContent(this.LanguageName);
            // ContentName stays null when the content can't be loaded in that language.
            if (content != null)
            {
                this.ContentName = content.Name;
            }
        }
    }
}
