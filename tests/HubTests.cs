/*
 * Tests of the hub's actions on the example host. Each test scripts users through text commands:
 * connect, call a hub method with a JSON argument, query a store with get, and disconnect. It then
 * checks the lines pushed to each user ("user <- ...") and the store answers in the output. Tests
 * that need an Id from an earlier push use Start, Send and WaitFor before Finish, while the others
 * hand every command to Run. Assertions come after Finish because Output is filled only then.
 */
using System.Linq;
using Xunit;

namespace EPiServer.ContentCollaboration.Tests
{
    public class HubTests
    {
        /// <summary>
        /// Prefix for alice's feed store queries; tests append ?id= or ?parentFeedId= with a paging
        /// range.
        /// </summary>
        private const string Feed = "get alice " + ExampleHostRun.Stores + "contentcollaboration/";
        /// <summary>
        /// Ends in contentLink= so each test appends the link whose subscription it reads.
        /// </summary>
        private const string Subscription = "get alice " + ExampleHostRun.Stores + "contentsubscription/?query=getsubscription&contentLink=";

        private static string PostStatus(ExampleHostRun host, string user, string contentLink, string message)
        {
            // The Id comes from the first create push carrying this message, so a message must be
            // unique within a run.
            host.Send("hub " + user + " post {\"ContentLink\":\"" + contentLink + "\",\"Message\":\"" + message + "\"}");
            return ExampleHostRun.Id(host.WaitFor(l => l.Contains("\"create\"") && l.Contains("\"Message\":\"" + message + "\"")));
        }

        private static string PostComment(ExampleHostRun host, string user, string statusId, string message)
        {
            // Same as PostStatus, but posts under ParentFeedId, which makes the message a comment
            // on that status.
            host.Send("hub " + user + " post {\"ParentFeedId\":\"" + statusId + "\",\"Message\":\"" + message + "\"}");
            return ExampleHostRun.Id(host.WaitFor(l => l.Contains("\"create\"") && l.Contains("\"Message\":\"" + message + "\"")));
        }

        [Fact]
        public void PostSavesAStatusPushesItAndSubscribesTheTaggedUsersAndGroups()
        {
            var host = new ExampleHostRun();
            // dave's notification query and the feed listing of 6 are the only store queries, so
            // the count of two below means each answer holds the status in English.
            host.Run("connect alice", "connect bob", "hub alice subscribe {\"ContentLink\":\"6\"}",
                "hub alice post {\"ContentLink\":\"6\",\"Message\":\"first status\",\"Users\":[\"bob\"],\"UserGroups\":[\"Readers\"]}",
                "get dave " + ExampleHostRun.Stores + "contentsubscription/?query=getnotificationitems&contentLink=7 items=0-9",
                Feed + "?parentFeedId=" + ExampleHostRun.FeedRoot + "&contentLink=6 items=0-9");

            Assert.Contains(host.Pushes("alice", "create"), p => p.Contains("first status") && p.Contains("\"CreatedBy\":\"alice\""));
            // bob was tagged through Users, so the post itself is expected to subscribe him, with
            // LanguageOnly.
            Assert.Contains(host.Pushes("bob", "subscription_update"), p => p.Contains("\"SubscribeType\":\"LanguageOnly\""));
            Assert.Contains(host.Output, l => l.StartsWith("bob <- BroadCast {\"type\":\"create\"") && l.Contains("first status"));
            Assert.Equal(2, host.Output.Count(l => l.StartsWith("[{") && l.Contains("first status") && l.Contains("\"Language\":\"en\"")));
        }

        [Fact]
        public void UpdateChangesTheAuthorsMessageAndPushesIt()
        {
            var host = new ExampleHostRun();
            host.Start();
            host.Send("connect alice", "hub alice subscribe {\"ContentLink\":\"6\"}");
            var id = PostStatus(host, "alice", "6", "before");
            // Reading the item by id after the update checks the stored message, not only the
            // pushed one.
            host.Send("hub alice update {\"Id\":\"" + id + "\",\"Message\":\"after\"}", Feed + "?id=" + id);
            host.Finish();

            Assert.Contains(host.Pushes("alice", "update"), p => p.Contains("\"Message\":\"after\""));
            Assert.Contains(host.Output, l => l.StartsWith("{\"Id\":\"" + id) && l.Contains("\"Message\":\"after\""));
        }

        [Fact]
        public void DeleteRemovesAStatusWithItsComments()
        {
            var host = new ExampleHostRun();
            host.Start();
            host.Send("connect alice", "hub alice subscribe {\"ContentLink\":\"6\"}");
            var id = PostStatus(host, "alice", "6", "status");
            PostComment(host, "alice", id, "comment");
            // After the delete, the comment listing of the status and the top-level listing of 6
            // must each answer [], which gives the count of two asserted below.
            host.Send("hub alice delete {\"Id\":\"" + id + "\"}", Feed + "?parentFeedId=" + id + " items=0-9",
                Feed + "?parentFeedId=" + ExampleHostRun.FeedRoot + "&contentLink=6 items=0-9");
            host.Finish();

            Assert.Contains(host.Pushes("alice", "delete"), p => p.Contains(id));
            Assert.Equal(2, host.Output.Count(l => l == "[]"));
        }

        [Fact]
        public void CommentsCountUpOnPostAndDownOnDelete()
        {
            var host = new ExampleHostRun();
            host.Start();
            host.Send("connect alice", "connect bob", "hub alice subscribe {\"ContentLink\":\"6\"}");
            var id = PostStatus(host, "alice", "6", "status");
            PostComment(host, "bob", id, "one");
            var mine = PostComment(host, "alice", id, "two");
            // The status is read before and after alice deletes her own comment, so counts[0]
            // expects 2 (bob's and hers) and counts[1] expects 1.
            host.Send(Feed + "?id=" + id, "hub alice delete {\"Id\":\"" + mine + "\"}", Feed + "?id=" + id);
            host.Finish();

            // Push lines start with "alice <- ", so this prefix keeps only the two store answers.
            var counts = host.Output.Where(l => l.StartsWith("{\"Id\":\"" + id)).ToList();
            Assert.Contains("\"CommentNumber\":2", counts[0]);
            Assert.Contains("\"CommentNumber\":1", counts[1]);
        }

        [Fact]
        public void UpdateAndDeleteAreRefusedForAnotherUsersItemAndWhenTheSettingForbidsThem()
        {
            var host = new ExampleHostRun();
            host.Start();
            host.Send("connect alice", "connect bob", "hub alice subscribe {\"ContentLink\":\"6\"}");
            var id = PostStatus(host, "alice", "6", "mine");
            // bob is not the author, so neither call may change alice's status; the evidence is
            // that no update or delete push reaches alice.
            host.Send("hub bob update {\"Id\":\"" + id + "\",\"Message\":\"changed by bob\"}", "hub bob delete {\"Id\":\"" + id + "\"}");
            host.Finish();
            Assert.Empty(host.Pushes("alice", "update"));
            Assert.Empty(host.Pushes("alice", "delete"));

            // A second host is needed because Configure must write the settings before Start. With
            // the setting false, even the author's own update and delete are refused.
            var forbidden = new ExampleHostRun();
            forbidden.Configure("allowToEditAndDeleteComments", "false");
            forbidden.Start();
            forbidden.Send("connect alice", "hub alice subscribe {\"ContentLink\":\"6\"}");
            id = PostStatus(forbidden, "alice", "6", "mine");
            forbidden.Send("hub alice update {\"Id\":\"" + id + "\",\"Message\":\"changed\"}", "hub alice delete {\"Id\":\"" + id + "\"}");
            forbidden.Finish();
            Assert.Empty(forbidden.Pushes("alice", "update"));
            Assert.Empty(forbidden.Pushes("alice", "delete"));
        }

        [Fact]
        public void PostOnContentTheUserMayNotReadIsNotSaved()
        {
            var host = new ExampleHostRun();
            // dave is expected to lack read access to 8: the listing answers [] and the message
            // appears on no output line.
            host.Run("connect dave", "hub dave post {\"ContentLink\":\"8\",\"Message\":\"secret\"}",
                Feed + "?parentFeedId=" + ExampleHostRun.FeedRoot + "&contentLink=8 items=0-9");

            Assert.Contains("[]", host.Output);
            Assert.DoesNotContain(host.Output, l => l.Contains("secret"));
        }

        [Fact]
        public void JoinMovesTheConnectionToTheNewVersionOnlyWithReadAccess()
        {
            var host = new ExampleHostRun();
            host.Start();
            // alice joins draft version 6_13, and dave joins 8, which he is expected not to be
            // allowed to read.
            host.Send("connect alice", "connect bob", "connect dave", "hub alice join {\"ContentLink\":\"6_13\"}", "hub dave join {\"ContentLink\":\"8\"}");
            PostStatus(host, "bob", "6_13", "draft one");
            // Once alice moves from 6_13 to 6_12, bob's second draft post must not reach her. Her
            // post on 8 must not reach dave, whose join was refused.
            host.Send("hub alice join {\"ContentLink\":\"6_12\",\"PreviousContentLink\":\"6_13\"}",
                "hub bob post {\"ContentLink\":\"6_13\",\"Message\":\"draft two\"}", "hub alice post {\"ContentLink\":\"8\",\"Message\":\"secret\"}");
            host.Finish();

            Assert.Contains(host.Pushes("alice", "create"), p => p.Contains("draft one"));
            Assert.DoesNotContain(host.Pushes("alice", "create"), p => p.Contains("draft two"));
            Assert.DoesNotContain(host.Output, l => l.StartsWith("dave <- ") && l.Contains("secret"));
        }

        [Fact]
        public void SubscribeRegistersTheUserAndJoinsTheGroups()
        {
            var host = new ExampleHostRun();
            // Each subscribe answers a line "alice = true". Content 6 gets type All, version 7_20
            // gets VersionUntilPublished, and bob's post on 6 then reaches alice.
            host.Run("connect alice", "connect bob", "hub alice subscribe {\"ContentLink\":\"6\"}", "hub alice subscribe {\"ContentLink\":\"7_20\"}",
                "hub bob post {\"ContentLink\":\"6\",\"Message\":\"news\"}");

            Assert.Equal(2, host.Output.Count(l => l == "alice = true"));
            Assert.Contains(host.Pushes("alice", "subscription_update"), p => p.Contains("\"SubscribeType\":\"All\""));
            Assert.Contains(host.Pushes("alice", "subscription_update"), p => p.Contains("\"SubscribeType\":\"VersionUntilPublished\""));
            Assert.Contains(host.Pushes("alice", "create"), p => p.Contains("news"));
        }

        [Fact]
        public void SubscriptionsSynchronizeAllOverLanguageOnlyOverVersionInTwoLanguages()
        {
            var host = new ExampleHostRun();
            // Six answers follow in order. Subscribing version 6_14 LanguageOnly reads back in sv,
            // then All after subscribing 6 with All. After subscribing 6 LanguageOnly, 6_14
            // answers null and 6 answers LanguageOnly in en. After subscribing version 6_13, it is
            // active with VersionUntilPublished and 6 answers null.
            host.Run("connect alice",
                "hub alice subscribe {\"ContentLink\":\"6_14\",\"SubscribeType\":\"LanguageOnly\"}", Subscription + "6_14",
                "hub alice subscribe {\"ContentLink\":\"6\",\"SubscribeType\":\"All\"}", Subscription + "6_14",
                "hub alice subscribe {\"ContentLink\":\"6\",\"SubscribeType\":\"LanguageOnly\"}", Subscription + "6_14", Subscription + "6",
                "hub alice subscribe {\"ContentLink\":\"6_13\",\"SubscribeType\":\"VersionUntilPublished\"}", Subscription + "6_13", Subscription + "6");

            var answers = host.Output.Where(l => l.StartsWith("{") || l == "null").ToList();
            Assert.Contains("\"SubscribeType\":\"LanguageOnly\",\"LanguageName\":\"sv\"", answers[0]);
            Assert.Contains("\"SubscribeType\":\"All\"", answers[1]);
            Assert.Equal("null", answers[2]);
            Assert.Contains("\"SubscribeType\":\"LanguageOnly\",\"LanguageName\":\"en\"", answers[3]);
            Assert.Contains("\"ContentLink\":\"6_13\",\"IsActive\":true,\"SubscribeType\":\"VersionUntilPublished\"", answers[4]);
            Assert.Equal("null", answers[5]);
        }

        [Fact]
        public void UnsubscribeDeactivatesTheSubscriptionAndLeavesTheGroups()
        {
            var host = new ExampleHostRun();
            // After unsubscribe the getsubscription read answers null, and bob's later post on 6
            // must not be pushed to alice.
            host.Run("connect alice", "connect bob", "hub alice subscribe {\"ContentLink\":\"6\"}", "hub alice unsubscribe {\"ContentLink\":\"6\"}",
                Subscription + "6", "hub bob post {\"ContentLink\":\"6\",\"Message\":\"news\"}");

            Assert.Contains("null", host.Output);
            Assert.Empty(host.Pushes("alice", "create"));
        }

        [Fact]
        public void SavePersonalizeSettingIsReadBackByTheShell()
        {
            var host = new ExampleHostRun();
            // bob stores notification type 0 before the shells read the settings, and alice, who
            // saved nothing, is expected with WhenOffline. bob then disconnects, and alice tagging
            // him must leave no mail addressed to him, matching his Never setting.
            host.Run("connect alice", "connect bob",
                "hub bob post {\"ContentLink\":\"6\",\"Message\":\"one\",\"Users\":[\"carol\"]}",
                "hub bob post {\"ContentLink\":\"6\",\"Message\":\"two\",\"Users\":[\"erin\"]}",
                "hub bob savepersonalizesetting {\"EmailNotificationType\":0,\"IsShowedNoEmailNotification\":true}",
                "shell bob", "shell alice", "disconnect bob",
                "hub alice post {\"ContentLink\":\"6\",\"Message\":\"three\",\"Users\":[\"bob\"]}");

            Assert.Contains(host.Output, l => l.StartsWith("module ") && l.Contains("\"UserName\":\"bob\"")
                && l.Contains("\"IsShowedNoEmailNotification\":true,\"EmailNotificationType\":0,\"EmailNotificationTypeName\":\"Never\""));
            Assert.Contains(host.Output, l => l.StartsWith("module ") && l.Contains("\"UserName\":\"alice\"") && l.Contains("\"EmailNotificationTypeName\":\"WhenOffline\""));
            Assert.DoesNotContain(host.Mails, m => m.Contains("To: bob@example.com"));
        }
    }
}
