using System;
using IXNETRO.Library.Enums;

namespace IXNETRO.Library.Web.Ajax
{
    /// <summary>
    /// Marks a static method that AjaxHandler calls and AjaxScripts writes a proxy for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class AjaxMethod : Attribute
    {
        private RequestType m_requestType = RequestType.Post;
        private ResponseType m_responseType = ResponseType.Json;
        private bool m_generateJavaScriptMethod = true;
        private string m_callName = "";

        /// <summary>
        /// The name that reaches the method when UseVirtualName is set; never null, as the handler
        /// compares it with every request's call name.
        /// </summary>
        public string CallName
        {
            get { return m_callName; }
            set { m_callName = value ?? ""; }
        }

        public bool UseVirtualName { get; set; }
        public bool IgnoreNullData { get; set; }
        public bool Indented { get; set; }
        public bool ValidateCallBack { get; set; }
        public bool CacheIE { get; set; }

        public RequestType RequestType
        {
            get { return m_requestType; }
            set { m_requestType = value; }
        }

        public ResponseType ResponseType
        {
            get { return m_responseType; }
            set { m_responseType = value; }
        }

        public bool GenerateJavaScriptMethod
        {
            get { return m_generateJavaScriptMethod; }
            set { m_generateJavaScriptMethod = value; }
        }
    }
}
