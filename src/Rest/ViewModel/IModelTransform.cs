/*
 * Copies data from a supported FeedData onto its view model.
 */
using EPiServer.ContentCollaboration.DataAccess;

namespace EPiServer.ContentCollaboration.Rest.ViewModel
{
    public interface IModelTransform
    {
        bool CanTransform(FeedData data);
        void Transform(FeedDataViewModel model, FeedData data);
    }
}
