// Stand-in for System.DirectoryServices.DirectoryEntries: the children of a metabase entry.
using System.Collections;
using System.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntries : IEnumerable
    {
        private readonly MetabaseNode m_node;

        internal DirectoryEntries(MetabaseNode node)
        {
            m_node = node;
        }

        /// <summary>
        /// Adds a child; throws when the name is taken.
        /// </summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return new DirectoryEntry(m_node.AddChild(name, schemaClassName));
        }

        public IEnumerator GetEnumerator()
        {
            return m_node.Children.Select(c => new DirectoryEntry(c)).ToList().GetEnumerator();
        }
    }
}
