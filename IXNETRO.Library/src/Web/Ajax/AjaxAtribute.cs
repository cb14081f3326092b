using System;

namespace IXNETRO.Library.Web.Ajax
{
    /// <summary>
    /// Marks a class whose [AjaxMethod] methods AjaxHandler calls; a blank WebName reaches the
    /// class by its type name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class AjaxAtribute : Attribute
    {
        public AjaxAtribute(string webName, bool generateJavaScriptMethod)
        {
            WebName = webName;
            GenerateJavaScriptMethod = generateJavaScriptMethod;
        }

        public string WebName { get; set; }
        public bool GenerateJavaScriptMethod { get; set; }
    }
}
