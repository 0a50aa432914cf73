/*
 * xUnit tests of the add-on's admin settings page and its shell bootstrap, run through
 * ExampleHostRun. They get and post the page as users, read the module view model through the
 * shell command, and compare printed lines.
 */
using System.Linq;
using Xunit;

namespace EPiServer.ContentCollaboration.Tests
{
    public class AdminTests
    {
        /// <summary>
        /// The admin page, under the module folder that Program copies the Web files into.
        /// </summary>
        private const string Page = "/modules/EPiServer.ContentCollaboration/Web/Admin/ContentCollaborationSetting.aspx";

        /// <summary>
        /// The get comes before the post so that Request sends the page's hidden fields with the
        /// form. The post sends only ClearFeedWhenDeleteVersions, which unchecks AllowEditDelete.
        /// Bob gets the broadcast settings, and alice's edit of her own post then pushes no update.
        /// </summary>
        [Fact]
        public void AdminPageShowsAndSavesTheSettingsAndPushesThem()
        {
            var host = new ExampleHostRun();
            host.Start();
            host.Send("connect alice", "connect bob", "hub alice subscribe {\"ContentLink\":\"6\"}", "hub alice post {\"ContentLink\":\"6\",\"Message\":\"mine\"}");
            var id = ExampleHostRun.Id(host.WaitFor("\"Message\":\"mine\""));
            host.Send("get alice " + Page, "post alice " + Page + " ClearFeedWhenDeleteVersions=on&Save=Save",
                "hub alice update {\"Id\":\"" + id + "\",\"Message\":\"changed\"}");
            host.Finish();

            Assert.Contains(host.Output, l => l.Contains("<input id=\"AllowEditDeleteCheckBox\" type=\"checkbox\" name=\"AllowEditDeleteCheckBox\" checked=\"checked\" />"));
            Assert.Contains("The settings were saved.", host.Output.Select(l => l.Trim()));
            Assert.Contains(host.Output, l => l.Contains("<input id=\"AllowEditDeleteCheckBox\" type=\"checkbox\" name=\"AllowEditDeleteCheckBox\" />"));
            Assert.Contains("bob <- BroadCast {\"ActionName\":\"globalConfiguration_update\",\"Data\":{\"GlobalSettings\":{\"AllowToEditAndDeleteComments\":false,\"ClearFeedWhenDeleteVersions\":true}}}", host.Output);
            Assert.Empty(host.Pushes("alice", "update"));
        }

        /// <summary>
        /// The shell run's module line must show the values posted by the first run. Program keeps
        /// a .config file it finds in the module folder.
        /// </summary>
        [Fact]
        public void ASavedSettingIsReadBackAfterARestart()
        {
            var host = new ExampleHostRun();
            host.Run("get alice " + Page, "post alice " + Page + " AllowEditDeleteCheckBox=on&Save=Save");
            host.Run("shell alice");

            Assert.Contains("\"GlobalSettings\":{\"AllowToEditAndDeleteComments\":true,\"ClearFeedWhenDeleteVersions\":false}", host.Output.Single(l => l.StartsWith("module ")));
        }

        /// <summary>
        /// Bob is refused with status 500. Request prints the error page as "type: message", so
        /// these two lines are the whole output.
        /// </summary>
        [Fact]
        public void AUserWithoutAdminAccessIsRefused()
        {
            var host = new ExampleHostRun();
            host.Run("get bob " + Page);

            Assert.Equal(new[] { "HTTP 500", "EPiServer.Core.AccessDeniedException: Access denied" }, host.Output);
        }

        /// <summary>
        /// The first line must equal the full module view model, whose personal-setting id is read
        /// back from that same line. It shows the defaults: both global settings on and
        /// notification type 2, WhenOffline.
        /// </summary>
        [Fact]
        public void ShellBootstrapGivesTheModuleViewModelTheGadgetAndTheAdminMenuEntry()
        {
            var host = new ExampleHostRun();
            host.Run("shell erin");

            Assert.Equal("module {\"SignalrSettings\":{\"Url\":\"/signalr\",\"JsonP\":false,\"ContentType\":\"application/json; charset=UTF-8\"},"
                + "\"GlobalSettings\":{\"AllowToEditAndDeleteComments\":true,\"ClearFeedWhenDeleteVersions\":true},"
                + "\"PersonalizeSettings\":{\"Id\":\"" + ExampleHostRun.Id(host.Output[0]) + "\",\"UserName\":\"erin\",\"Email\":\"erin@example.com\","
                + "\"IsShowedNoEmailNotification\":false,\"EmailNotificationType\":2,\"EmailNotificationTypeName\":\"WhenOffline\"},"
                + "\"ModuleName\":\"EPiServer.ContentCollaboration\"}", host.Output[0]);
            Assert.Contains("component epi-contentcollaboration.component.ContentCollaboration: Content Collaboration - Discuss the content with your colleagues and follow what happens to it.", host.Output);
            Assert.Contains("admin Content Collaboration " + Page, host.Output);
        }
    }
}
