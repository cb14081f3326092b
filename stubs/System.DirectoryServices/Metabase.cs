// Stand-in: an in-memory IIS metabase that the System.DirectoryServices stand-in reads and
// writes, one per server name. It holds what a fresh IIS has: W3SVC, W3SVC/AppPools and site 1
// ("Default Web Site") with its Root. Not the real IIS.
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices
{
    internal class MetabaseNode
    {
        public string Server;
        public string Name;
        public string SchemaClassName;
        public MetabaseNode Parent;
        public List<MetabaseNode> Children = new List<MetabaseNode>();
        public Dictionary<string, List<object>> Properties = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public MetabaseNode Child(string name)
        {
            return Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public MetabaseNode AddChild(string name, string schemaClassName)
        {
            // Creating an entry that already exists throws InvalidOperationException here; real
            // IIS reports a COM error.
            if (Child(name) != null)
                throw new InvalidOperationException("The entry " + name + " already exists.");
            var node = new MetabaseNode { Server = Server, Name = name, SchemaClassName = schemaClassName, Parent = this };
            Children.Add(node);
            return node;
        }

        public string Path
        {
            get { return Parent == null ? "IIS://" + Server : Parent.Path + "/" + Name; }
        }
    }

    internal static class Metabase
    {
        private static readonly Dictionary<string, MetabaseNode> Servers = new Dictionary<string, MetabaseNode>(StringComparer.OrdinalIgnoreCase);

        public static readonly object[] DefaultScriptMaps =
        {
            @".aspx,C:\Windows\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll,1,GET,HEAD,POST,DEBUG",
            @".asmx,C:\Windows\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll,1,GET,HEAD,POST,DEBUG",
            @".asp,C:\Windows\system32\inetsrv\asp.dll,5,GET,HEAD,POST"
        };

        /// <summary>
        /// The node at an "IIS://server/W3SVC/..." path, or null when there is none.
        /// </summary>
        public static MetabaseNode Find(string path)
        {
            if (path == null || !path.StartsWith("IIS://", StringComparison.OrdinalIgnoreCase))
                return null;
            var names = path.Substring(6).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0)
                return null;
            MetabaseNode node;
            lock (Servers)
            {
                // Any server name gets a fresh metabase on its first lookup in this stub, whereas
                // a real IIS path naming a server that cannot be reached fails to bind.
                if (!Servers.TryGetValue(names[0], out node))
                {
                    node = NewServer(names[0]);
                    Servers.Add(names[0], node);
                }
            }
            foreach (var name in names.Skip(1))
            {
                node = node.Child(name);
                if (node == null)
                    return null;
            }
            return node;
        }

        private static MetabaseNode NewServer(string server)
        {
            var computer = new MetabaseNode { Server = server, Name = server, SchemaClassName = "IIsComputer" };
            var service = computer.AddChild("W3SVC", "IIsWebService");
            service.AddChild("AppPools", "IIsApplicationPools");
            AddSite(service, "1", "Default Web Site", new object[] { ":80:" }, @"C:\inetpub\wwwroot");
            return computer;
        }

        public static MetabaseNode AddSite(MetabaseNode service, string id, string comment, object[] bindings, string path)
        {
            var site = service.AddChild(id, "IIsWebServer");
            site.Properties["ServerComment"] = new List<object> { comment };
            site.Properties["ServerBindings"] = new List<object>(bindings);
            var root = site.AddChild("Root", "IIsWebVirtualDir");
            root.Properties["Path"] = new List<object> { path };
            root.Properties["ScriptMaps"] = new List<object>(DefaultScriptMaps);
            return site;
        }
    }
}
