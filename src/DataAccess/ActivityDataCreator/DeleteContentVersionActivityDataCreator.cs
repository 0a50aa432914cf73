/*
 * Registered as an IActivityDataCreator service, this creator accepts only events whose activity
 * type is the DeleteContentVersion name and wraps them in DeleteContentVersionActivityData.
 */
using EPiServer.ContentCollaboration.Extensions;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using System;

namespace EPiServer.ContentCollaboration.DataAccess
{
    [ServiceConfiguration(typeof(IActivityDataCreator))]
    public class DeleteContentVersionActivityDataCreator : IActivityDataCreator
    {
        public bool Accepted(ContentEventArgs arg, string activityType)
        {
            // The instance Equals call is ordinal and case-sensitive, and a null activityType
            // throws instead of returning false.
            return activityType.Equals(ActivityTypes.DeleteContentVersion.ToString());
        }

        public ActivityDataBase CreateInstance(ContentEventArgs arg, string activityType)
        {
            return new DeleteContentVersionActivityData(arg, activityType);
        }
    }
}
