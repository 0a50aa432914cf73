/*
 * xUnit tests that drive the example host through ExampleHostRun with the command lines Program
 * reads. They check the printed output, the pushes each connected user got, the mail files and the
 * log. Each test builds a fresh ExampleHostRun. Most pass every command to Run. One uses Start,
 * Send, WaitFor and Finish to read a new post's id from the output before sending the next
 * command.
 */
using System.Linq;
using Xunit;

namespace EPiServer.ContentCollaboration.Tests
{
    public class ActivityTests
    {
        /// <summary>
        /// With a content link and range appended, as in Feed + "6_13 items=0-9", this becomes a
        /// get command whose last word is the Range header.
        /// </summary>
        private const string Feed = "get alice " + ExampleHostRun.Stores + "contentcollaboration/?parentFeedId=" + ExampleHostRun.FeedRoot + "&contentLink=";
        /// <summary>
        /// Only the url; tests put "get &lt;user&gt; " in front and a content link after it.
        /// </summary>
        private const string Subscription = ExampleHostRun.Stores + "contentsubscription/?query=getsubscription&contentLink=";
        /// <summary>
        /// A remote command: its JSON is raised as an event from another server, and its content
        /// link 6 matches the subscriptions the test makes.
        /// </summary>
        private const string RemoteStatus = "remote {\"EventActionName\":\"create\",\"EventData\":{\"Id\":\"0b7c0c55-7f4b-4d6e-9f0e-3d3c1b2a1a10\",\"ParentFeedId\":\"6f31b1e0-55c1-48e0-a771-bf415dc601ce\",\"FeedType\":1,\"Message\":\"from another server\",\"ContentLink\":\"6\",\"Language\":\"en\",\"CreatedBy\":\"bob\",\"CreatedDate\":\"2026-12-01T10:00:00\"},\"EventDataType\":\"EPiServer.ContentCollaboration.DataAccess.StatusData\"}";

        /// <summary>
        /// Returns a mail's first "To: " line; Trim drops the carriage return left over from
        /// splitting on '\n'.
        /// </summary>
        private static string To(string mail) { return mail.Split('\n').First(l => l.StartsWith("To: ")).Trim(); }

        /// <summary>
        /// Two saves by alice together give her exactly one subscription push. Her subscription to
        /// 6_13 reads back as VersionUntilPublished, the last output line being the body of that
        /// query, and bob's post on the draft reaches her as a create push.
        /// </summary>
        [Fact]
        public void SavingADraftSubscribesTheEditorToThatVersion()
        {
            var host = new ExampleHostRun();
            host.Run("connect alice", "connect bob", "save alice 6_13", "save alice 6_12", "hub bob post {\"ContentLink\":\"6_13\",\"Message\":\"on the draft\"}",
                "get alice " + Subscription + "6_13");

            Assert.Single(host.Pushes("alice", "subscription_update"));
            Assert.Contains("\"ContentLink\":\"6_13\",\"IsActive\":true,\"SubscribeType\":\"VersionUntilPublished\"", host.Output.Last());
            Assert.Contains(host.Pushes("alice", "create"), p => p.Contains("on the draft"));
        }

        /// <summary>
        /// Every printed create line is a Published activity for 7_20 and at least one reaches bob,
        /// so publishing 6_13 prints none. The final "null" is bob's subscription query for 7_20,
        /// which finds no subscription left.
        /// </summary>
        [Fact]
        public void PublishingScheduledContentCreatesAPublishedActivityAndClearsVersionSubscriptions()
        {
            var host = new ExampleHostRun();
            host.Run("connect alice", "connect bob", "hub bob subscribe {\"ContentLink\":\"7_20\"}", "hub alice subscribe {\"ContentLink\":\"6_13\"}",
                "publish alice 6_13", "publish alice 7_20", "get bob " + Subscription + "7_20");

            var created = host.Output.Where(l => l.Contains("\"create\"")).ToList();
            Assert.Contains(created, l => l.StartsWith("bob <- "));
            Assert.All(created, l => Assert.Contains("\"ActivityType\":\"Published\",\"ActivityTypeCode\":5,\"ContentLink\":\"7_20\"", l));
            Assert.Equal("null", host.Output.Last());
        }

        /// <summary>
        /// Bob's Saved on 6_14 subscribes him LanguageOnly in sv. Alice's delete pushes a create
        /// naming the content "Start", not the name sent, and a delete of bob's post. Dave's
        /// activity on 8_30 prints nothing about content 8. The last three lines are the empty
        /// feed, then the status and "null" of the subscription query.
        /// </summary>
        [Fact]
        public void ReportedActivitiesCreateTheirDataSubscribeTheActorAndRunTheCleaners()
        {
            var host = new ExampleHostRun();
            host.Run("connect alice", "connect bob", "save alice 6_13", "hub bob post {\"ContentLink\":\"6_13\",\"Message\":\"on the draft\"}",
                "hub bob spyevent {\"ContentLink\":\"6_14\",\"ActivityType\":\"Saved\"}",
                "hub alice spyevent {\"ContentLink\":\"6_13\",\"ActivityType\":\"DeleteContentVersion\",\"ContentName\":\"Old draft\",\"ContentLanguage\":\"en\"}",
                "connect dave", "hub dave spyevent {\"ContentLink\":\"8_30\",\"ActivityType\":\"Published\"}",
                Feed + "6_13 items=0-9", "get alice " + Subscription + "6_13");

            Assert.Contains(host.Pushes("bob", "subscription_update"), p => p.Contains("\"ContentLink\":\"6_14\",\"IsActive\":true,\"SubscribeType\":\"LanguageOnly\",\"LanguageName\":\"sv\""));
            Assert.Contains(host.Pushes("bob", "create"), p => p.Contains("\"ActivityType\":\"Saved\"") && p.Contains("\"Language\":\"sv\""));
            Assert.Contains(host.Pushes("alice", "create"), p => p.Contains("\"ActivityType\":\"DeleteContentVersion\"") && p.Contains("\"ContentName\":\"Start\""));
            Assert.Contains(host.Pushes("alice", "delete"), p => p.Contains("on the draft"));
            Assert.DoesNotContain(host.Output, l => l.Contains("\"ContentLink\":\"8"));
            Assert.Equal(new[] { "[]", "HTTP 200", "null" }, host.Output.Skip(host.Output.Count - 3));
        }

        /// <summary>
        /// With clearFeedWhenDeleteVersions off, no delete reaches alice and the feed still lists
        /// bob's post. Deleting the sv branch leaves alice no subscription on 6_14.
        /// </summary>
        [Fact]
        public void CleanersKeepTheFeedWhenTheSettingSaysSoAndClearLanguageSubscriptionsOnADeletedBranch()
        {
            var host = new ExampleHostRun();
            host.Configure("clearFeedWhenDeleteVersions", "false");
            host.Run("connect alice", "connect bob", "save alice 6_13", "hub bob post {\"ContentLink\":\"6_13\",\"Message\":\"on the draft\"}",
                "hub alice subscribe {\"ContentLink\":\"6_14\",\"SubscribeType\":\"LanguageOnly\"}",
                "hub alice spyevent {\"ContentLink\":\"6_13\",\"ActivityType\":\"DeleteContentVersion\",\"ContentName\":\"Start\",\"ContentLanguage\":\"en\"}",
                "hub alice spyevent {\"ContentLink\":\"6_14\",\"ActivityType\":\"DeleteContentVersion\",\"ContentName\":\"Start (sv)\",\"ContentLanguage\":\"sv\",\"DeleteLanguageBranch\":true}",
                Feed + "6_13 items=0-9", "get alice " + Subscription + "6_14");

            Assert.Empty(host.Pushes("alice", "delete"));
            Assert.Contains(host.Output, l => l.StartsWith("[") && l.Contains("on the draft"));
            Assert.Equal("null", host.Output.Last());
        }

        /// <summary>
        /// All five users subscribe to 6. Alice picks type 1, bob picks 0, and bob, carol and dave
        /// then disconnect. Alice's Saved event mails exactly alice and dave, and a mail calls the
        /// actor "You".
        /// </summary>
        [Fact]
        public void EmailGoesByTheNotificationTypeAndWhetherTheUserIsOnline()
        {
            var host = new ExampleHostRun();
            host.Run(new[] { "alice", "bob", "carol", "dave", "erin" }.SelectMany(u => new[] { "connect " + u, "hub " + u + " subscribe {\"ContentLink\":\"6\"}" })
                .Concat(new[] { "hub alice savepersonalizesetting {\"EmailNotificationType\":1}", "hub bob savepersonalizesetting {\"EmailNotificationType\":0}",
                    "disconnect bob", "disconnect carol", "disconnect dave", "hub alice spyevent {\"ContentLink\":\"6\",\"ActivityType\":\"Saved\"}" }).ToArray());

            Assert.Equal(new[] { "To: alice@example.com", "To: dave@example.com" }, host.Mails.Select(To).OrderBy(t => t));
            Assert.Contains(host.Mails, m => m.Contains("<b>You</b> set the content as saved"));
        }

        /// <summary>
        /// The status tags dave and carol, and its id, read from output, makes the second post a
        /// comment on it. Only one mail results, to dave, with the subject, a link to content 6
        /// named Start, and alice's status.
        /// </summary>
        [Fact]
        public void TaggedUsersGetAnEmailForAStatusButNotForAComment()
        {
            var host = new ExampleHostRun();
            host.Start();
            host.Send("connect alice", "hub alice subscribe {\"ContentLink\":\"6\"}", "hub alice post {\"ContentLink\":\"6\",\"Message\":\"look here\",\"Users\":[\"dave\",\"carol\"]}");
            var id = ExampleHostRun.Id(host.WaitFor("look here"));
            host.Send("hub alice post {\"ParentFeedId\":\"" + id + "\",\"Message\":\"and here\"}");
            host.Finish();

            var mail = host.Mails.Single();
            Assert.Equal("To: dave@example.com", To(mail));
            Assert.Contains("Subject: New activity in Content Collaboration", mail);
            Assert.Contains("<a href=\"http://localhost:8080/episerver/cms/#context=epi.cms.contentdata:///6\">Start</a>", mail);
            Assert.Contains("Latest discussions:<br /><b>alice</b> wrote: look here", mail);
        }

        /// <summary>
        /// The log must show an event the host declined as self-raised, while the foreign status
        /// still reaches alice as a create. Bob gets a subscription update for 6, and alice exactly
        /// one.
        /// </summary>
        [Fact]
        public void ForeignRemoteEventsAreProcessedAndPushedWhileOwnOnesAreIgnored()
        {
            var host = new ExampleHostRun();
            host.Run("connect alice", "connect bob", "hub alice subscribe {\"ContentLink\":\"6\"}", RemoteStatus);

            Assert.Contains("Will not execute self-raised event", host.Log);
            Assert.Contains(host.Pushes("alice", "create"), p => p.Contains("from another server"));
            Assert.Contains(host.Pushes("bob", "subscription_update"), p => p.Contains("\"ContentLink\":\"6\""));
            Assert.Single(host.Output, l => l.StartsWith("alice <- ") && l.Contains("\"subscription_update\""));
        }
    }
}
