/*
 * Describes one callable method: its key, its reflected MethodInfo, its AjaxMethod attribute and
 * its parameters.
 */
using System.Collections.Generic;
using System.Reflection;

namespace IXNETRO.Library.Entities
{
    public class AjaxMethodItem
    {
        public string Key { get; set; }
        public MethodInfo Method { get; set; }
        public IXNETRO.Library.Web.Ajax.AjaxMethod AjaxMethod { get; set; }
        public List<Parameter> Parameters { get; set; }
    }
}
