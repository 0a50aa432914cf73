namespace EPiServer.ContentCollaboration.DataAccess
{
  /// <summary>
  /// Strongly typed enums for the activities that can be tracked.
  /// </summary>
  public enum ActivityTypes
  {
    /// <summary>
    /// Member names are compared by ToString against FeedData.ActivityType text, so renaming a
    /// member changes the matched values.
    /// </summary>
    None,
    Created,
    Saved,
    Rejected,
    Moved,
    Published,
    Deleted,
    CheckedIn,
    DeleteContentVersion,
    ScheduleToPublish,
    NewDraft,
    NewDraftFromHere,
    Expired,
    PrimaryDraft,
    RemovedScheduleToPublish,
    RevertToPublished,
    RemovedExpired,
    SetAnotherPrimaryDraft,
  }
}
