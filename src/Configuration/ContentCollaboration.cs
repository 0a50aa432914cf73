/*
 * Loads settings from a standalone ContentCollaboration.config, found as a module resource path
 * for this assembly through the virtual path provider, and exposes its contentCollaboration
 * section as a lazily created, process-wide singleton. Instance turns the virtual file into a
 * local path, opens it as a mapped exe configuration and caches the section. The nested elements
 * hold SignalR and email notification settings.
 */
using EPiServer.Configuration;
using System;
using System.Configuration;
using System.IO;
using System.Web.Hosting;
using EPiServer.Shell;
using EPiServer.Web.Hosting;


namespace EPiServer.ContentCollaboration.Configuration
{
    public class ContentCollaborationSection : ConfigurationSection
    {
        /// <summary>
        /// _lock guards the one-time load in Instance; settings caches the loaded section for the
        /// life of the process and is shared with any subclass.
        /// </summary>
        protected static object _lock = new object();
        protected static ContentCollaborationSection settings = null;

        public static ContentCollaborationSection Instance
        {
            get
            {
                if (settings == null)
                {
                    lock (_lock)
                    {
                        // Checked again under the lock so threads that waited on the first loader
                        // reuse its section instead of reading the file a second time.
                        if (settings == null)
                        {
                            var virtualPath = Paths.ToResource(typeof(ContentCollaborationSection), "ContentCollaboration.config");
                            var file = HostingEnvironment.VirtualPathProvider.GetFile(virtualPath);

                            // The exception leaves settings null, so the next access to Instance
                            // tries the load again.
                            if (file==null)
                            {
                                throw new InvalidOperationException(virtualPath + "is missing");
                            }

                            string localPath;

                            // A disk-backed virtual file exposes its physical path and is read in
                            // place; any other virtual file is copied to a temp file, because
                            // OpenMappedExeConfiguration needs a real file path.
                            if(file is VirtualFileEx)
                            {
                                localPath = ((VirtualFileEx)file).LocalPath;
                            }
                            else
                            {
                                localPath = Path.GetTempFileName();

                                using (var localFile = File.Open(localPath, FileMode.OpenOrCreate))
                                {
                                    using (var inStream = file.Open())
                                    {
                                        var buffer = new byte[1024];
                                        int length = 0;

                                        // Copies in 1024-byte chunks until Read returns 0; each
                                        // write uses the count just read, so a 2,300-byte file
                                        // writes 1024, 1024, then 252 bytes.
                                        while (0 < (length = inStream.Read(buffer, 0, 1024)))
                                        {
                                            localFile.Write(buffer, 0, length);
                                        }

                                        localFile.Flush();
                                        localFile.Close();
                                        inStream.Close();
                                    }
                                }
                            }

                            var configuration = ConfigurationManager
                                            .OpenMappedExeConfiguration(new ExeConfigurationFileMap() { ExeConfigFilename = localPath }, ConfigurationUserLevel.None);
                            // The section must be registered under the name contentCollaboration
                            // with this class as its type for the as cast to succeed.
                            var section = configuration.GetSection("contentCollaboration") as ContentCollaborationSection;
                            // Keeps the opened configuration reachable through the hiding property
                            // below.
                            section.CurrentConfiguration = configuration;
                            settings = section;
                        }

                    }
                }
                return settings;
            }
        }

        /// <summary>The configuration this section was opened from (Mono's ConfigurationElement lacks CurrentConfiguration).</summary>
        public new System.Configuration.Configuration CurrentConfiguration { get; private set; }

        /// <summary>
        /// When the element is absent, the indexer still returns an element whose attributes carry
        /// their declared defaults.
        /// </summary>
        [ConfigurationProperty("signalrSettings", IsRequired = false)]
        public SignalrSettingsElement SignalrSettings
        {
            get { return (SignalrSettingsElement)this["signalrSettings"]; }
            set { this["signalrSettings"] = value; }
        }

        [ConfigurationProperty("emailNotification", IsRequired = false)]
        public EmailNotificationElement EmailNotification
        {
            get { return (EmailNotificationElement)this["emailNotification"]; }
            set { this["emailNotification"] = value; }
        }

        [ConfigurationProperty("allowToEditAndDeleteComments", IsRequired = false, DefaultValue = true)]
        public Boolean AllowToEditAndDeleteComments
        {
            get { return (Boolean)this["allowToEditAndDeleteComments"]; }
            set { this["allowToEditAndDeleteComments"] = value; }
        }

        /// <summary>
        /// Defaults to true; ActivityFeedCleaner checks it before deleting a content item's feed
        /// after a revert to published or a version deletion.
        /// </summary>
        [ConfigurationProperty("clearFeedWhenDeleteVersions", IsRequired = false, DefaultValue = true)]
        public Boolean ClearFeedWhenDeleteVersions
        {
            get { return (Boolean)this["clearFeedWhenDeleteVersions"]; }
            set { this["clearFeedWhenDeleteVersions"] = value; }
        }
    }

    public class EmailNotificationElement : ConfigurationElementBase
    {
        public EmailNotificationElement()
            : base("emailNotification")
        {
        }

        [ConfigurationProperty("siteUrl", IsRequired = false)]
        public string SiteUrl
        {
            get
            {
                string siteUrl = (string)this["siteUrl"];

                // Null, empty or whitespace falls back to the current site definition's URL,
                // looked up on every read and never written back.
                if (string.IsNullOrWhiteSpace(siteUrl))
                {
                    siteUrl = EPiServer.Web.SiteDefinition.Current.SiteUrl.ToString();
                }

                return siteUrl;
            }
            set
            {
                this["siteUrl"] = value;
            }
        }

        /// <summary>
        /// Defaults to an empty string, so an unset sender reads as "" rather than null.
        /// </summary>
        [ConfigurationProperty("fromAddress", IsRequired = false, DefaultValue = "")]
        public string FromAddress
        {
            get
            {
                return (string)this["fromAddress"];
            }
            set
            {
                this["fromAddress"] = value;
            }
        }
    }

    public class SignalrSettingsElement : ConfigurationElementBase
    {
        public SignalrSettingsElement()
            : base("signalrSettings")
        {
        }

        /// <summary>
        /// Unset attributes fall back to the /signalr url, a JSON UTF-8 content type and jsonp off.
        /// </summary>
        [ConfigurationProperty("url", IsRequired = false, DefaultValue = "/signalr")]
        public string Url
        {
            get
            {
                return (string)this["url"];
            }
            set
            {
                this["url"] = value;
            }
        }

        [ConfigurationProperty("contentType", IsRequired = false, DefaultValue = "application/json; charset=UTF-8")]
        public string ContentType
        {
            get
            {
                return (string)this["contentType"];
            }
            set
            {
                this["contentType"] = value;
            }
        }

        [ConfigurationProperty("jsonp", IsRequired = false, DefaultValue = false)]
        public Boolean JsonP
        {
            get
            {
                return (Boolean)this["jsonp"];
            }
            set
            {
                this["jsonp"] = value;
            }
        }
    }
}
