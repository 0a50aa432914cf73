/*
 * Tests of the feed, subscription and user stores, queried with get commands. Each answer shows up
 * as an HTTP status line, an optional Content-Range line and a JSON body, each on its own output
 * line. Every test seeds the same discussion through Discussion, sends its queries and finishes.
 * It then finds each answer by its position among the JSON lines or through After, by the exact
 * header line before it.
 */
using System.Linq;
using Xunit;

namespace EPiServer.ContentCollaboration.Tests
{
    public class StoreTests
    {
        private const string Feed = ExampleHostRun.Stores + "contentcollaboration/";
        private const string Subscriptions = ExampleHostRun.Stores + "contentsubscription/";
        private const string Users = ExampleHostRun.Stores + "users/";

        /// <summary>alice's status on 6 with four comments, bob's statuses on 6 and 7.</summary>
        private static string Discussion(ExampleHostRun host)
        {
            // Starts the host itself, so callers must not call Start. Only alice's status is
            // awaited, for its Id; the other posts and the four comments are sent without waiting,
            // in the order c1 to c4 that the sorted checks use.
            host.Start();
            host.Send("connect alice", "connect bob", "hub alice subscribe {\"ContentLink\":\"6\"}",
                "hub alice post {\"ContentLink\":\"6\",\"Message\":\"alice on start\"}");
            var id = ExampleHostRun.Id(host.WaitFor("\"Message\":\"alice on start\""));
            host.Send("hub bob post {\"ContentLink\":\"6\",\"Message\":\"bob on start\"}", "hub bob post {\"ContentLink\":\"7\",\"Message\":\"bob on news\"}");
            foreach (var comment in new[] { "c1", "c2", "c3", "c4" }) host.Send("hub bob post {\"ParentFeedId\":\"" + id + "\",\"Message\":\"" + comment + "\"}");
            return id;
        }

        private static string After(ExampleHostRun host, string command, int lines = 1)
        {
            // Finds the first output line equal to command, not merely containing it, and joins
            // the lines after it. Without such a line IndexOf gives -1, and the result starts at
            // the first output line.
            var index = host.Output.IndexOf(command);
            return string.Join("\n", host.Output.Skip(index + 1).Take(lines));
        }

        [Fact]
        public void ContentCollaborationStoreAnswersAnItemAndSortedPagedChildren()
        {
            var host = new ExampleHostRun();
            var id = Discussion(host);
            host.Send("# by id", "get alice " + Feed + "?id=" + id,
                "# children", "get alice " + Feed + "?parentFeedId=" + ExampleHostRun.FeedRoot + "&contentLink=6&sort(-Message) items=0-9");
            host.Finish();

            // The first HTTP 200 in the output is taken as the answer to the query by id, with its
            // four comments counted.
            Assert.Contains("\"Message\":\"alice on start\",\"CommentNumber\":4", After(host, "HTTP 200"));
            var children = After(host, "Content-Range: items 0-2/2");
            // With sort(-Message), "bob on start" comes before "alice on start"; bob's status on 7
            // is no child of 6.
            Assert.True(children.IndexOf("bob on start") < children.IndexOf("alice on start"));
            Assert.DoesNotContain("bob on news", children);
        }

        [Fact]
        public void FeedFiltersByContentAndByUsers()
        {
            var host = new ExampleHostRun();
            Discussion(host);
            host.Send("get alice " + Feed + "?parentFeedId=" + ExampleHostRun.FeedRoot + "&users=bob items=0-9",
                "get alice " + Feed + "?parentFeedId=" + ExampleHostRun.FeedRoot + "&users=bob&contentLink=7 items=0-9");
            host.Finish();

            // With users=bob the top level holds bob's two statuses on 6 and 7, header 0-2/2;
            // adding contentLink=7 leaves one, header 0-1/1.
            var byUser = After(host, "Content-Range: items 0-2/2");
            Assert.Contains("bob on start", byUser);
            Assert.Contains("bob on news", byUser);
            Assert.DoesNotContain("alice on start", byUser);
            var byUserAndContent = After(host, "Content-Range: items 0-1/1");
            Assert.Contains("bob on news", byUserAndContent);
            Assert.DoesNotContain("bob on start", byUserAndContent);
        }

        [Fact]
        public void CommentsAreLimitedToThreeUnlessAllAreAsked()
        {
            var host = new ExampleHostRun();
            var id = Discussion(host);
            host.Send("get alice " + Feed + "?parentFeedId=" + id + "&isShowAll=false&sort(+CreatedDate) items=0-9",
                "get alice " + Feed + "?parentFeedId=" + id + "&isShowAll=true&sort(+CreatedDate) items=0-9");
            host.Finish();

            // Of four comments, isShowAll=false answers three, c1 to c3 by ascending CreatedDate,
            // while isShowAll=true answers all four.
            var limited = After(host, "Content-Range: items 0-3/3");
            Assert.Contains("\"Message\":\"c3\"", limited);
            Assert.DoesNotContain("\"Message\":\"c4\"", limited);
            Assert.Contains("\"Message\":\"c4\"", After(host, "Content-Range: items 0-4/4"));
        }

        [Fact]
        public void PagingClipsTheEndAtTheTotalAndAnswersNothingPastIt()
        {
            var host = new ExampleHostRun();
            var id = Discussion(host);
            host.Send("get alice " + Feed + "?parentFeedId=" + id + "&sort(+CreatedDate) items=2-9",
                "get alice " + Feed + "?parentFeedId=" + id + " items=9-12");
            host.Finish();

            // Asking items 2-9 of four comments gives the header 2-2/4 and a body of c3 and c4,
            // the third and fourth by CreatedDate. Items 9-12 lie past the total and answer [].
            var clipped = After(host, "Content-Range: items 2-2/4");
            Assert.Contains("\"Message\":\"c3\"", clipped);
            Assert.Contains("\"Message\":\"c4\"", clipped);
            Assert.DoesNotContain("\"Message\":\"c2\"", clipped);
            Assert.Equal("[]", After(host, "Content-Range: items 9-12/4"));
        }

        [Fact]
        public void StoresAnswerNothingForContentTheUserMayNotReadOrAnUnknownQuery()
        {
            var host = new ExampleHostRun();
            Discussion(host);
            // bob's status on 7 is found through its create push, the only kind of line allowed to
            // carry its message below.
            var news = ExampleHostRun.Id(host.WaitFor("\"Message\":\"bob on news\""));
            host.Send("get dave " + Feed + "?parentFeedId=" + ExampleHostRun.FeedRoot + "&contentLink=7 items=0-9",
                "# no content link", "get dave " + Feed + "?id=" + news, "get dave " + Feed + "?parentFeedId=" + ExampleHostRun.FeedRoot + " items=0-9",
                "get alice " + Subscriptions + "?query=unknown&contentLink=6",
                "get alice " + Users + "?query=getusersincurrentlink&isOnline=false");
            host.Finish();

            // dave's listing of 7 answers null after a header without a total. The final user
            // query, which has no contentLink, ends the output with HTTP 200 and null.
            Assert.Equal("null", After(host, "Content-Range: items 0-9/"));
            Assert.Equal(new[] { "HTTP 200", "null" }, host.Output.Skip(host.Output.Count - 2));
            Assert.DoesNotContain(host.Output, l => !l.Contains(" <- ") && l.Contains("bob on news"));
        }

        [Fact]
        public void ContentSubscriptionStoreAnswersSubscriptionsAndNotifications()
        {
            var host = new ExampleHostRun();
            Discussion(host);
            host.Send("# active", "get alice " + Subscriptions + "?query=getsubscription&contentLink=6",
                "# default", "get alice " + Subscriptions + "?query=refreshsubscription&contentLink=7",
                "# notifications", "get alice " + Subscriptions + "?query=getnotificationitems&contentLink=7 items=0-9");
            host.Finish();

            // The JSON lines come in query order: the active subscription on 6, then the refreshed
            // inactive default on 7. Last come the notifications on 7, with c4 before c1 and a
            // FromSubscribeMap, but without bob's status on 7.
            var answers = host.Output.Where(l => l.StartsWith("{") || l.StartsWith("[")).ToList();
            Assert.Contains("\"ContentLink\":\"6\",\"IsActive\":true,\"SubscribeType\":\"All\"", answers[0]);
            Assert.Contains("\"ContentLink\":\"7\",\"IsActive\":false,\"SubscribeType\":\"VersionUntilPublished\"", answers[1]);
            Assert.True(answers[2].IndexOf("\"Message\":\"c4\"") < answers[2].IndexOf("\"Message\":\"c1\""));
            Assert.Contains("\"FromSubscribeMap\":{", answers[2]);
            Assert.DoesNotContain("bob on news", answers[2]);
        }

        [Fact]
        public void UserStoreAnswersUsersGroupsAndWritersOnAContent()
        {
            var host = new ExampleHostRun();
            Discussion(host);
            host.Send("get alice " + Users + "?query=getusers&isOnline=false", "get alice " + Users + "?query=getusers&isOnline=true",
                "get alice " + Users + "?query=getgroups&isOnline=false", "get alice " + Users + "?query=getusersandgroups&isOnline=false",
                "get alice " + Users + "?query=getusersincurrentlink&isOnline=false&contentLink=7");
            host.Finish();

            // Five arrays in query order: all users including carol, and online users only, where
            // bob is online and carol is absent. Then the groups with Readers, users and groups
            // together, and the writers on 7, which is bob alone.
            var answers = host.Output.Where(l => l.StartsWith("[")).ToList();
            Assert.Contains("carol", answers[0]);
            Assert.Contains("\"Name\":\"bob\",\"Email\":\"bob@example.com\",\"IsOnline\":true", answers[1]);
            Assert.DoesNotContain("carol", answers[1]);
            Assert.Contains("{\"Name\":\"Readers\",\"Email\":null,\"IsOnline\":false,\"IsGroup\":true}", answers[2]);
            Assert.Contains("carol", answers[3]);
            Assert.Contains("Readers", answers[3]);
            Assert.Equal("[{\"Name\":\"bob\",\"Email\":\"bob@example.com\",\"IsOnline\":true,\"IsGroup\":false}]", answers[4]);
        }
    }
}
