/*
 * Marks a method whose result is answered from the cache when it is called again with equal
 * arguments, and supplies the parts of that lookup. The key prefix comes from the method's
 * declaring type and name, the key comes from the arguments' JSON text, and the read goes to the
 * shared Services cache under the container type, which is AjaxCacheResult unless set.
 */
using System;
using System.Reflection;
using IXNETRO.Library.BLL;
using IXNETRO.Library.Enums;
using Newtonsoft.Json;

namespace IXNETRO.Library.Attributes
{
    /// <summary>
    /// Answers a call with equal arguments from the cache.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class CacheResult : BaseAttributeIXNETRO
    {
        private IXNETROAjaxCacheType m_containerType = IXNETROAjaxCacheType.AjaxCacheResult;

        public override int Hierarchy
        {
            get { return -999997; }
        }

        public IXNETROAjaxCacheType ContainerType
        {
            get { return m_containerType; }
            set { m_containerType = value; }
        }

        public static string GetKeyPrefix(MethodInfo method)
        {
            // Parameter types are not part of the prefix, so overloads share one:
            // Example.Calculator.Sum gives "Example.Calculator.Sum".
            return method.DeclaringType.FullName + "." + method.Name;
        }

        public static string GetKey(object[] args)
        {
            // Equal arguments give equal JSON text, and so one key.
            return JsonConvert.SerializeObject(args);
        }

        public static object GetCache(IXNETROAjaxCacheType containerType, string key)
        {
            return Services.Cache[containerType, key];
        }
    }
}
