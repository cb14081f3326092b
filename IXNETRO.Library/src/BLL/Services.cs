/*
 * Holds the process-wide cache as the single instance Services.Cache, with one container per
 * IXNETROAjaxCacheType. A container is created on the first call of any kind for its type, reads
 * included. Each call looks up its container under a lock on the dictionary and then passes the
 * keys to it; the container's own work runs outside that lock.
 */
using System.Collections.Generic;
using IXNETRO.Library.Enums;

namespace IXNETRO.Library.BLL
{
    /// <summary>
    /// The application's cache: one container for each IXNETROAjaxCacheType, made on first use.
    /// </summary>
    public class Services
    {
        public static readonly Services Cache = new Services();

        private Dictionary<IXNETROAjaxCacheType, ContainerTemplate> m_containers = new Dictionary<IXNETROAjaxCacheType, ContainerTemplate>();

        private Services()
        {
        }

        private ContainerTemplate GetContainer(IXNETROAjaxCacheType type)
        {
            lock (m_containers)
            {
                ContainerTemplate _return;
                if (!m_containers.TryGetValue(type, out _return))
                {
                    // Every type gets a HashContainer. The tests expect it to match keys without
                    // regard to case and to let a second Add replace the first.
                    _return = new HashContainer();
                    m_containers.Add(type, _return);
                }
                return _return;
            }
        }

        public void Add(IXNETROAjaxCacheType type, object value, params string[] keys)
        {
            GetContainer(type).Add(value, keys);
        }

        public void Remove(IXNETROAjaxCacheType type, params string[] keys)
        {
            GetContainer(type).Remove(keys);
        }

        public bool ContainsKey(IXNETROAjaxCacheType type, params string[] keys)
        {
            return GetContainer(type).ContainsKey(keys);
        }

        public object this[IXNETROAjaxCacheType type, params string[] keys]
        {
            // The tests expect null for keys that are not present.
            get { return GetContainer(type)[keys]; }
        }
    }
}
