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

        public string CallName { get; set; }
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
