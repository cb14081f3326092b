// Stand-in for System.DirectoryServices.DirectoryEntry over the in-memory IIS metabase
// (Metabase.cs). Changes are written at once, so CommitChanges, RefreshCache and Close do nothing.
using System.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        private readonly string m_path;

        public DirectoryEntry(string path)
        {
            m_path = path;
        }

        internal DirectoryEntry(MetabaseNode node) : this(node.Path)
        {
        }

        internal MetabaseNode Node
        {
            get
            {
                // A path that is not in the metabase throws InvalidOperationException when first
                // used in this stub; the real class raises a COM exception when it binds.
                var node = Metabase.Find(m_path);
                if (node == null)
                    throw new InvalidOperationException("The path " + m_path + " does not exist in the metabase.");
                return node;
            }
        }

        public static bool Exists(string path)
        {
            return Metabase.Find(path) != null;
        }

        public string Name
        {
            get { return Node.Name; }
        }

        public string Path
        {
            get { return m_path; }
        }

        public DirectoryEntry Parent
        {
            get { return new DirectoryEntry(Node.Parent); }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(Node); }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(Node); }
        }

        /// <summary>
        /// Runs the metabase methods CreateNewSite(comment, bindings, path), Delete(schemaClass, name)
        /// and AppCreate(inProcess).
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            // Only these three method names are handled here. The real Invoke calls any named
            // method on the underlying ADSI object.
            var node = Node;
            switch (methodName)
            {
                case "CreateNewSite":
                    var id = node.Children.Select(c => int.TryParse(c.Name, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
                    Metabase.AddSite(node, id.ToString(), (string)args[0], (object[])args[1], (string)args[2]);
                    return id;
                case "Delete":
                    var child = node.Child((string)args[1]);
                    if (child == null)
                        throw new InvalidOperationException("The entry " + args[1] + " does not exist.");
                    node.Children.Remove(child);
                    return null;
                case "AppCreate":
                    node.Properties["AppIsolated"] = new Collections.Generic.List<object> { (bool)args[0] ? 0 : 2 };
                    node.Properties["AppRoot"] = new Collections.Generic.List<object> { node.Path.Substring(node.Path.IndexOf("/W3SVC", StringComparison.OrdinalIgnoreCase)) };
                    return null;
            }
            throw new NotSupportedException("The metabase stand-in has no method " + methodName + ".");
        }

        public void CommitChanges()
        {
        }

        public void RefreshCache()
        {
        }

        public void Close()
        {
        }
    }
}
