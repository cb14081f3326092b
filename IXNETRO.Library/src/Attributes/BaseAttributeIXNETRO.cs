using System;
using System.Reflection;

namespace IXNETRO.Library.Attributes
{
    /// <summary>
    /// Base of the attributes that AjaxHandler checks before it calls a method, in ascending
    /// Hierarchy order.
    /// </summary>
    public abstract class BaseAttributeIXNETRO : Attribute
    {
        public abstract int Hierarchy { get; }

        public virtual bool IXNETROBeforeExecution(MethodInfo method, BLL.ILHelper il)
        {
            return true;
        }

        public virtual bool IXNETROAfterExecution(MethodInfo method, BLL.ILHelper il)
        {
            return true;
        }
    }
}
