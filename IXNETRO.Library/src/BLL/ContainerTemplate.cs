using System;

namespace IXNETRO.Library.BLL
{
    /// <summary>
    /// A cache container whose entries are reached by one or more keys.
    /// </summary>
    public abstract class ContainerTemplate
    {
        public abstract void Add(object value, params string[] keys);
        public abstract void Add(object value, TimeSpan updated_by_access_time, params string[] keys);
        public abstract void Add(object value, TimeSpan updated_by_access_time, TimeSpan absolute_expiration_time, params string[] keys);
        public abstract void Remove(params string[] keys);
        public abstract void CheckExpired();
        public abstract bool ContainsKey(params string[] keys);
        public abstract void Clear();
        public abstract void Clear(string prefix);
        public abstract object this[params string[] keys] { get; }
        public abstract int Count { get; }

        /// <summary>
        /// Joins the keys into the one key the entry is stored under.
        /// </summary>
        protected string GetByKey(string[] keys)
        {
            return string.Join("|", keys);
        }
    }
}
