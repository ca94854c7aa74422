// Stand-in for the video SDK's environment (VideoOS.Platform.SDK) and for the server it logs into.
// The server is a site file: the XML file named by the environment variable VIDEOOS_SITE_FILE
// holds the server's address, its users and its item tree (stubs/site.xml is a sample).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using VideoOS.Platform.SDK.Platform;

namespace VideoOS.Platform.SDK
{
    public class EnvironmentProperties
    {
        public int ConfigurationRefreshIntervalInMs { get; set; }
        public bool LoadSubSitesAfterwards { get; set; }
    }

    public static class Environment
    {
        private static readonly Dictionary<Uri, CredentialCache> Servers = new Dictionary<Uri, CredentialCache>();

        public static EnvironmentProperties Properties { get; } = new EnvironmentProperties();

        /// <summary>The top items of the site reached by the last login.</summary>
        internal static List<Item> Items { get; private set; } = new List<Item>();

        public static void Initialize()
        {
        }

        public static void AddServer(Uri uri, CredentialCache credentialCache, bool acceptEula)
        {
            Servers[uri] = credentialCache;
        }

        /// <summary>
        /// Fails with ServerNotFoundMIPException unless the address is the site's and was added, and
        /// with InvalidCredentialsMIPException unless a credential added for it is one of the site's
        /// users: Basic by name and password, Windows (Negotiate) by name and password, or with an
        /// empty name as the current user of this machine.
        /// </summary>
        public static void Login(Uri uri, bool acceptEula)
        {
            var site = XElement.Load(System.Environment.GetEnvironmentVariable("VIDEOOS_SITE_FILE"));
            var address = new Uri((string)site.Attribute("address"));
            if (!Servers.TryGetValue(uri, out var credentials) || Uri.Compare(uri, address, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
                throw new ServerNotFoundMIPException($"No server at {uri}");

            bool accepted = site.Elements("user").Any(user =>
            {
                bool windows = (string)user.Attribute("kind") == "Windows";
                var given = credentials.GetCredential(uri, windows ? "Negotiate" : "Basic");
                if (given == null) return false;
                if (windows && given.UserName == "") return (string)user.Attribute("name") == System.Environment.UserName;
                string name = given.Domain == "" ? given.UserName : given.Domain + "\\" + given.UserName;
                return (string)user.Attribute("name") == name && (string)user.Attribute("password") == given.Password;
            });
            if (!accepted)
                throw new InvalidCredentialsMIPException($"The site at {uri} does not accept these credentials");

            Items = site.Elements("item").Select(e => ReadItem(e)).ToList();
        }

        public static void RemoveAllServers()
        {
            Servers.Clear();
            Items = new List<Item>();
        }

        /// <summary>
        /// kind names a Kind; id, when given, is the object id; folder is a FolderType, SystemDefined
        /// by default for an item with children; every other attribute is a property.
        /// </summary>
        private static Item ReadItem(XElement element)
        {
            var item = new Item { Name = (string)element.Attribute("name") };
            item.FQID = new FQID
            {
                Item = item,
                Kind = Kind.DefaultTypeToNameTable.First(k => k.Value == (string)element.Attribute("kind")).Key,
                ObjectId = element.Attribute("id") != null ? new Guid((string)element.Attribute("id")) : Guid.NewGuid(),
            };
            item.Children.AddRange(element.Elements("item").Select(e => ReadItem(e)));
            string folder = (string)element.Attribute("folder") ?? (item.Children.Count > 0 ? "SystemDefined" : "No");
            item.FQID.FolderType = (FolderType)Enum.Parse(typeof(FolderType), folder);
            foreach (var attribute in element.Attributes().Where(a => !new[] { "kind", "name", "id", "folder" }.Contains(a.Name.LocalName)))
                item.Properties[attribute.Name.LocalName] = attribute.Value;
            return item;
        }
    }
}

namespace VideoOS.Platform.SDK.UI
{
    public static class Environment
    {
        public static void Initialize()
        {
            Client.ClientControl.Instance.Initialized = true;
        }
    }
}

namespace VideoOS.Platform.SDK.Export
{
    public static class Environment
    {
        public static void Initialize()
        {
        }
    }
}

namespace VideoOS.Platform.SDK.Platform
{
    public class ServerNotFoundMIPException : Exception
    {
        public ServerNotFoundMIPException(string message) : base(message)
        {
        }
    }

    public class InvalidCredentialsMIPException : Exception
    {
        public InvalidCredentialsMIPException(string message) : base(message)
        {
        }
    }
}
