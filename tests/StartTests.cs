/*
 * Tests of host startup, read from the standard error log, and of how connecting and disconnecting
 * decide who receives remote events.
 */
using Xunit;

namespace EPiServer.ContentCollaboration.Tests
{
    public class StartTests
    {
        /// <summary>
        /// A remote create event for a status on content 6. The second test sends it as is and
        /// again with the first eight characters of its Id changed, so the two copies can be told
        /// apart among the pushes.
        /// </summary>
        private const string RemoteStatusOnStart = "remote {\"EventActionName\":\"create\",\"EventData\":{\"Id\":\"0b7c0c55-7f4b-4d6e-9f0e-3d3c1b2a1a10\",\"ParentFeedId\":\"6f31b1e0-55c1-48e0-a771-bf415dc601ce\",\"FeedType\":1,\"Message\":\"from another server\",\"ContentLink\":\"6\",\"Language\":\"en\",\"CreatedBy\":\"bob\"},\"EventDataType\":\"EPiServer.ContentCollaboration.DataAccess.StatusData\"}";

        [Fact]
        public void StartReadsTheConfigInitializesBroadcastersAndMapsTheHub()
        {
            var host = new ExampleHostRun();
            var output = host.Run("connect alice", "hub alice subscribe {\"ContentLink\":\"6\"}");

            Assert.Contains("Content Collaboration works with SignalRUrl = /signalr", host.Log);
            Assert.Contains("Initialize CMSContentCollaborationBroadcaster", host.Log);
            Assert.Contains("Initialize RemoteEventHandler", host.Log);
            // The OWIN startup line must be logged after the module's initialization line.
            Assert.True(host.Log.IndexOf("OWIN Startup") > host.Log.IndexOf("Initialize Content Collaboration"));
            Assert.Contains("alice = true", output);
        }

        [Fact]
        public void ConnectJoinsTheGroupsOfActiveSubscriptionsAndDisconnectLeavesThem()
        {
            var host = new ExampleHostRun();
            // alice's subscription outlives a disconnect: reconnecting rejoins its group, so the
            // first remote status reaches her. The copy sent after her second disconnect must not.
            host.Run("connect alice", "hub alice subscribe {\"ContentLink\":\"6\"}", "disconnect alice", "connect alice", RemoteStatusOnStart,
                "disconnect alice", RemoteStatusOnStart.Replace("0b7c0c55", "1b7c0c55"));

            var pushes = host.Pushes("alice", "create");
            Assert.Contains(pushes, p => p.Contains("0b7c0c55"));
            Assert.DoesNotContain(pushes, p => p.Contains("1b7c0c55"));
        }
    }
}
