// Stand-in for System.DirectoryServices.PropertyCollection and PropertyValueCollection: the
// properties of a metabase entry, each a list of values.
using System.Collections.Generic;

namespace System.DirectoryServices
{
    public class PropertyCollection
    {
        private readonly MetabaseNode m_node;

        internal PropertyCollection(MetabaseNode node)
        {
            m_node = node;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                List<object> values;
                if (!m_node.Properties.TryGetValue(propertyName, out values))
                {
                    values = new List<object>();
                    m_node.Properties.Add(propertyName, values);
                }
                return new PropertyValueCollection(values);
            }
        }
    }

    public class PropertyValueCollection
    {
        private readonly List<object> m_values;

        internal PropertyValueCollection(List<object> values)
        {
            m_values = values;
        }

        /// <summary>
        /// Null with no value, the value itself with one, an object[] with more.
        /// </summary>
        public object Value
        {
            get { return m_values.Count == 0 ? null : m_values.Count == 1 ? m_values[0] : m_values.ToArray(); }
            set
            {
                m_values.Clear();
                if (value is object[] values)
                    m_values.AddRange(values);
                else if (value != null)
                    m_values.Add(value);
            }
        }

        public object this[int index]
        {
            get { return m_values[index]; }
            set
            {
                // Setting the index one past the last value appends it in this stub; the real
                // collection throws ArgumentOutOfRangeException.
                if (index == m_values.Count)
                    m_values.Add(value);
                else
                    m_values[index] = value;
            }
        }
    }
}
