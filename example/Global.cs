using System.Web;
using System.Web.Routing;
using IXNETRO.Library.Attributes;
using IXNETRO.Library.Web.Handlers;

namespace Example
{
    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            // [Permission] asks this validator: the request's "role" must equal Value1.
            Permission.ValidateAction = (value1, value2, value3, value4) => HttpContext.Current.Request["role"] == value1;
            Permission.UnallowedResult = "Not allowed";
            // "<Class>/ajax" reaches AjaxHandler through routing.
            RouteTable.Routes.Add(new Route("{webName}/ajax", new AjaxHandler()));
        }

        /// <summary>
        /// The [Authorization] validator that web.config names: a signed-in request carries a user.
        /// </summary>
        public static bool IsSignedIn()
        {
            return !string.IsNullOrEmpty(HttpContext.Current.Request["user"]);
        }
    }

    /// <summary>
    /// A handler that web.config names in IXNETRO.Library.WebHandlers: AjaxHandler hands requests
    /// that call no method on to it.
    /// </summary>
    public class FallbackHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.Write("[fallback handler: " + context.Request.Path + "]");
        }
    }

    public class FallbackHandlerFactory : IHttpHandlerFactory
    {
        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            return new FallbackHandler();
        }

        public void ReleaseHandler(IHttpHandler handler)
        {
        }
    }
}
