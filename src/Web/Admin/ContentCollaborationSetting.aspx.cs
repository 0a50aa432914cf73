/*
 * Admin page for two collaboration settings, open only to administrators. OnInit throws for users
 * without admin access before base initialisation. The first load fills the checkboxes from
 * ContentCollaborationSection.Instance. Save_Click writes them back and saves the configuration,
 * then shows a success message and broadcasts a configuration UPDATE to connected clients.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.ContentCollaboration.Configuration;
using EPiServer.ContentCollaboration.SignalR;
using EPiServer.Core;
using EPiServer.PlugIn;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell.WebForms;

namespace EPiServer.ContentCollaboration.Web.Admin
{
	[GuiPlugIn(
		Area = PlugInArea.AdminMenu,
		UrlFromModuleFolder = "Web/Admin/ContentCollaborationSetting.aspx",
		LanguagePath = "/episerver/components/contentcollaboration/admin")]
	public class ContentCollaborationSetting : WebFormsBase
	{
		protected Panel MessagePanel;
		protected CheckBox AllowEditDeleteCheckBox;
		protected CheckBox ClearFeedWhenDeleteVersions;
		protected Button Save;

		protected override void OnPreInit(EventArgs e)
		{
			base.OnPreInit(e);
		}

		protected override void OnInit(EventArgs e)
		{
			// The check runs before base.OnInit, so non-administrators are stopped before the page
			// initialises.
			if (!PrincipalInfo.HasAdminAccess)
			{
				throw new AccessDeniedException();
			}
			base.OnInit(e);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Filled only on the first request; a postback keeps the user's choices so Save_Click
			// reads what they set.
			if (!IsPostBack)
			{
				AllowEditDeleteCheckBox.Checked = ContentCollaborationSection.Instance.AllowToEditAndDeleteComments;
                ClearFeedWhenDeleteVersions.Checked = ContentCollaborationSection.Instance.ClearFeedWhenDeleteVersions;
			}
		}

		protected void Save_Click(object sender, EventArgs e)
		{
			// Any earlier message is hidden first, so a failed validation shows nothing.
			MessagePanel.Visible = false;
			if (!Page.IsValid)
			{
				return;
			}

			ContentCollaborationSection contentCollaborationSection = ContentCollaborationSection.Instance;
			contentCollaborationSection.AllowToEditAndDeleteComments = AllowEditDeleteCheckBox.Checked;
            contentCollaborationSection.ClearFeedWhenDeleteVersions = ClearFeedWhenDeleteVersions.Checked;
			contentCollaborationSection.CurrentConfiguration.Save();


			// Reached only if Save returns; an exception there skips both the message and the
			// broadcast.
			ShowMessage(Translate("/episerver/components/contentcollaboration/admin/savesuccess"), null, false);

			ServiceLocator.Current.GetInstance<ConfigruationEchoService>().BroadcastToClients(ConfigruationActions.UPDATE, new GlobalSettingsModel());
		}

		protected string ModuleHelpUrl
		{
			get
			{
				var module = ModuleHelper.GetShellModule();
				if (module == null)
				{
					// No shell module means no help link.
					return string.Empty;
				}

				return module.GetHelpUrl();
			}
		}

		private void ShowMessage(string msg, string tooltip, bool isWarning)
		{
			// create div container
			var div = new Panel();

			// set tooltip for div
			if (!string.IsNullOrEmpty(tooltip))
			{
				// The tooltip is set on MessagePanel itself, not on the new div.
				MessagePanel.ToolTip = tooltip;
			}

			// set EP-systemMessage , EP-systemMessage-Warning (add warning css class to show like a warning)
			div.CssClass = isWarning ? "EP-systemMessage EP-systemMessage-Warning" : "EP-systemMessage";
			div.Controls.Add(new Literal { Text = msg });

			// add div container to MessagePanel
			MessagePanel.Controls.Add(div);

			// show MessagePanel to user
			MessagePanel.Visible = true;
		}
	}
}
