/*
 * Registered model transform that adds a StartPublish value to the view model for
 * ScheduleToPublish activity items. CanTransform accepts only activity items of that type.
 * Transform stores the content's StartPublish in OthersInformation under the key
 * "ScheduleToPublishDate".
 */
using System;
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace EPiServer.ContentCollaboration.Rest.ViewModel
{
    [ServiceConfiguration(typeof(IModelTransform))]
    public class ScheduleForPublishActivityDataTransform : IModelTransform
    {
        private static readonly string PropertyName = "ScheduleToPublishDate";

        public bool CanTransform(FeedData data)
        {
            if (data.FeedType.Equals(FeedTypes.Activity))
            {
                // Compared with the enum name, so the stored text must be exactly
                // "ScheduleToPublish", case included.
                return data.ActivityType.Equals(ActivityTypes.ScheduleToPublish.ToString());
            }

            return false;
        }

        public void Transform(FeedDataViewModel model, FeedData data)
        {
            IContent content = data.ContentLink.ToContent();
            // No entry is added when the content can't be loaded.
            if (content != null)
            {
                var versionableContent = content as IVersionable;
                // Dictionary.Add throws if the key already exists, which stays clear because
                // FeedDataViewModel creates a fresh dictionary on each Initialize.
                model.OthersInformation.Add(PropertyName, versionableContent.StartPublish);
            }
        }
    }
}
