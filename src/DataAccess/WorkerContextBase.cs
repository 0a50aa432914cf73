/*
 * Value-style pair of an active flag and a subscription type; two instances are equal when both
 * fields match.
 */
namespace EPiServer.ContentCollaboration.DataAccess
{
    internal class WorkerContextBase
    {
        public bool ActiveState { get; set; }
        public SubscribeTypes HandleSubType { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as WorkerContextBase;
            if (other == null) 
            {
                return false;
            }

            // Only another WorkerContextBase, or a subtype of it, can be equal, and only when both
            // fields match.
            return other.ActiveState.Equals(ActiveState) && other.HandleSubType.Equals(HandleSubType);
        }

        public override int GetHashCode()
        {
            // XOR of the two field hashes, which is consistent with Equals: equal pairs always
            // produce the same hash.
            return ActiveState.GetHashCode() ^ HandleSubType.GetHashCode();
        }
    }
}
