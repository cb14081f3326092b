/*
 * Serves AJAX calls over ASP.NET by mapping a request path and a call-name field to a static
 * method marked with AjaxMethod on a class marked with AjaxAtribute, then writing the result as
 * JSON, JSONP, text or XML. ProcessRequest takes the class name from the path and then does one of
 * three things: it returns generated client script, hands the request to configured web handlers,
 * or finds the target method. The method is looked up in a cache filled from a reflection scan,
 * with a direct scan of each allowed assembly as the fallback. Request fields are gathered by
 * GetWebParameters, matched to the method's parameters and converted by ParseWebParameters and
 * Parser, then passed through attribute checks in ExecuteAjaxMethod before Serialize writes the
 * reply. The assembly list and method list are static, built on first read and shared by all
 * instances, and timing and error details go back to the client as response headers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Web;
using System.Text;
using System.Web.UI;
using IXNETRO.Library.BLL;
using System.Web.Routing;
using System.Web.SessionState;
using IXNETRO.Library.Web.WebControls;
using IXNETRO.Library.Enums;
using IXNETRO.Library.Web.Ajax;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using IXNETRO.Library.Attributes;
using IXNETRO.Library.Entities;
using System.Globalization;
using System.Linq.Expressions;
using IXNETRO.Library.Web.Converters;

namespace IXNETRO.Library.Web.Handlers
{
	/// <summary>
	/// Serves both as the route handler, which hands out a fresh instance per route match, and as
	/// the handler that processes the request; IRequiresSessionState makes session state available
	/// to the invoked methods.
	/// </summary>
	public class AjaxHandler : IHttpHandler, IRequiresSessionState, IRouteHandler
    {

        #region Fields
        /// <summary>
        /// Assemblies allowed for scanning; null until ListOfAssembly is first read, and static, so
        /// every handler instance shares one list.
        /// </summary>
        private static List<Assembly> _listOfAssembly = null;
        /// <summary>
        /// Registry of callable methods, built on demand; ProcessRequest checks it for null to
        /// decide whether the method cache must be filled first.
        /// </summary>
        private static List<AjaxMethodItem> _listAjaxMethodItem = null;
        /// <summary>
        /// Formats the elapsed-time header, so the milliseconds value always uses a dot as decimal
        /// separator whatever the server culture is.
        /// </summary>
        public readonly static CultureInfo Cult_En_US = new CultureInfo("en-US");
        #endregion
        #region Services

        /// <summary>
        /// Messages for assemblies whose scan failed; replaced with a new list at the start of each
        /// scan done by ListAjaxMethodItem.
        /// </summary>
        private static List<string> Errors { get; set; }
        /// <summary>
        /// Built on first read by walking every allowed assembly and picking types carrying
        /// AjaxAtribute with their public methods carrying AjaxMethod. The result is kept until the
        /// setter replaces it; assigning null makes the next read scan again.
        /// </summary>
        public static List<AjaxMethodItem> ListAjaxMethodItem
        {
            get
            {
                if (_listAjaxMethodItem == null)
                {
                    Errors = new List<string>();
                    var _return = new List<AjaxMethodItem>();
                    foreach (var asm in ListOfAssembly.Distinct())
                    {
                        IEnumerable<Type> types = null;
                        // GetTypes can throw for assemblies whose types fail to load; such
                        // assemblies are skipped instead of aborting the whole scan.
                        try { types = asm.GetTypes().Where(tp => tp.GetCustomAttributes(typeof(AjaxAtribute), true).Length > 0); }
                        catch { }
                        if (types == null)
                            continue;

                        try
                        {
                            // Copies WebName and GenerateJavaScriptMethod into a new attribute;
                            // any failure, such as a null argument, yields null instead of an
                            // exception.
                            Func<object, AjaxAtribute> FuncReturnAjaxAtribute = (object t) =>
                            {
                                try
                                {
                                    var attr = t as AjaxAtribute;
                                    return new AjaxAtribute(attr.WebName, attr.GenerateJavaScriptMethod);
                                }
                                catch { }
                                return null;
                            };

                            // Pairs each type with its attribute copy and its public methods
                            // marked with AjaxMethod. The query is lazy, so an exception from it
                            // surfaces inside the loop below and is caught per assembly.
                            var ajaxTypes = types.Select(tp => new { Type = tp, AjaxAtribute = FuncReturnAjaxAtribute(tp.GetCustomAttributes(typeof(AjaxAtribute), true).FirstOrDefault()), Methods = tp.GetMethods().Where(ajx => ajx.GetCustomAttributes(typeof(AjaxMethod), true).Length > 0) });
                            foreach (var a in ajaxTypes)
                            {
                                foreach (var m in a.Methods)
                                {
                                    AjaxMethodItem ajaxMethodItem = new AjaxMethodItem();
                                    ajaxMethodItem.Method = m;
                                    ajaxMethodItem.AjaxMethod = m.GetCustomAttributes(typeof(AjaxMethod), true).Select(i => i as AjaxMethod).FirstOrDefault();
                                    // Parameters sorted by position, each with an empty value;
                                    // ParseWebParameters later joins request fields to these by
                                    // name.
                                    ajaxMethodItem.Parameters = ajaxMethodItem.Method.GetParameters().Where(mt => !mt.IsRetval).OrderBy(mt => mt.Position).Select(mt => new IXNETRO.Library.Entities.Parameter(mt.Name, "", mt.Position, mt.ParameterType.Name, mt.ParameterType)).ToList();
                                    // The client-visible name is CallName when UseVirtualName is
                                    // set or the method name is empty, and the real method name
                                    // otherwise. For example, WebName 'Orders' with method GetAll
                                    // and no virtual name gives the key 'OrdersGetAll', which
                                    // ProcessRequest rebuilds from the path and the call name.
                                    string methodName = ajaxMethodItem.AjaxMethod.UseVirtualName || m.Name.IsNullOrEmpty_IXNETRO() ? ajaxMethodItem.AjaxMethod.CallName.Trim() : m.Name.Trim();
                                    ajaxMethodItem.Key = a.AjaxAtribute.WebName.Trim() + methodName;

                                    _return.Add(ajaxMethodItem);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the message is kept; items already added from this assembly
                            // before the failure stay in the list.
                            Errors.Add("Error:" + ex.Message);
                        }
                    }
                    _listAjaxMethodItem = _return;
                }
                return _listAjaxMethodItem;
            }
            set { _listAjaxMethodItem = value; }
        }

        #endregion
        #region Big Properties

        /// <summary>
        /// Computed once from every loaded assembly except in-memory dynamic ones. Assemblies whose
        /// company attribute contains a configured ignore entry are dropped. When an assembly name
        /// list is configured, only assemblies whose lowercased name contains one of its entries
        /// are kept; with an empty list every remaining assembly is kept.
        /// </summary>
        public static List<Assembly> ListOfAssembly
        {
            get
            {
                if (_listOfAssembly == null)
                {
                    // Assemblies emitted at run time report this module scope name, so they are
                    // excluded before any attribute lookup.
                    IEnumerable<Assembly> myAssemblies = (from i in AppDomain.CurrentDomain.GetAssemblies() where i.ManifestModule.ScopeName != "RefEmit_InMemoryManifestModule" select i);
                    var _return = new List<Assembly>();
                    foreach (var asm in myAssemblies.Distinct())
                    {
                        AssemblyCompanyAttribute modulo = asm.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false).FirstOrDefault() as AssemblyCompanyAttribute;
                        try
                        {
                            var companiesToIgnore = IXNETRO.Library.BLL.Parameter.GetCompanyToIgnore;
                            // An assembly without AssemblyCompanyAttribute has no company to
                            // ignore, so only the assembly list below can leave it out.
                            if (modulo != null && companiesToIgnore.Where(company => modulo.Company.ToLower().Contains(company)).Count() > 0 && !string.IsNullOrEmpty(modulo.Company.Trim()))
                                continue;

                            if (IXNETRO.Library.BLL.Parameter.GetAssemblies.Count() > 0)
                            {
                                var assemblyNames = IXNETRO.Library.BLL.Parameter.GetAssemblies;
                                // This is a substring test, so an entry 'sales' admits both
                                // 'Sales.Core' and 'Sales.Web'.
                                if (assemblyNames.Where(assembly => asm.GetName().Name.ToLower().Contains(assembly)).Count() > 0)
                                    _return.Add(asm);
                            }
                            else
                                _return.Add(asm);
                        }
                        catch
                        {
                        }
                    }
                    // Any assembly that threw during filtering was left out by the empty catch
                    // above.
                    _listOfAssembly = _return;
                }

                return _listOfAssembly;
            }
            set { _listOfAssembly = value; }
        }
        #endregion

        #region Generate AjaxCache
        /// <summary>
        /// Reading ListAjaxMethodItem triggers the reflection scan if needed. Each item is then
        /// stored in the shared cache under its Key, so ProcessRequest can look methods up by class
        /// name plus call name.
        /// </summary>
        public void GenerateAjaxCacheMethods()
        {

            foreach (var h in ListAjaxMethodItem)
            {
                Services.Cache.Add(IXNETRO.Library.Enums.IXNETROAjaxCacheType.AjaxHashMethod, h, h.Key);
            }

        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Always the ambient request context, not the context argument of ProcessRequest;
        /// AddHeaderIXNETRO writes through it.
        /// </summary>
        public HttpContext Context
        {
            get { return HttpContext.Current; }
        }

        /// <summary>
        /// Every diagnostic header gets the same fixed prefix before headerName, so timing and
        /// error headers can be told apart from all other headers.
        /// </summary>
        private void AddHeaderIXNETRO(string headerName, string value)
        {
            Context.Response.AddHeader("IXNETRO.LD." + headerName, value);
        }

        /// <summary>
        /// init is a raw Stopwatch timestamp; the tick difference divided by Frequency gives
        /// seconds, which are scaled to milliseconds and rounded to six decimals. Example: with
        /// Frequency 10,000,000 and 25,000 elapsed ticks, 25,000 / 10,000,000 = 0.0025 s, reported
        /// as 2.5.
        /// </summary>
        public static double ReturnElapsedTime(double init)
        {
            return Math.Round(((System.Diagnostics.Stopwatch.GetTimestamp() - init) / System.Diagnostics.Stopwatch.Frequency) * 1000, 6);
        }

        /// <summary>
        /// Returns generated client script for the page identified by cacheKey, reading it through
        /// two cache levels. AjaxHashListScript maps the key to a hash, and AjaxHashType maps that
        /// hash to the script text. Returns false when no script could be produced, which lets
        /// ProcessRequest fall back to other handlers.
        /// </summary>
        private bool ProcessScriptCache(HttpContext context, string pageName)
        {
            #region ProcessAjaxScriptCache
            #region GetCacheKey

            var cacheKey = context.Request["cacheKey"];
            
            if (cacheKey.IsNullOrEmpty_IXNETRO())
            {
                // A script request without cacheKey can be neither cached nor built; the exception
                // is reported by the catch in ProcessRequest.
                throw new ArgumentNullException("cacheKey");
            }

            var clearCacheHeader = context.Request["clearCache"];
            // A rebuild is forced only when the request sends 'true' (in any case) and the
            // configuration allows clearing; either one alone has no effect.
            bool clearCache = (!clearCacheHeader.IsNullOrEmpty_IXNETRO() && clearCacheHeader.ToLower().Equals("true") && IXNETRO.Library.BLL.Parameter.EnableAjaxScriptClearCache);
            #endregion
            #region Method and Modules
            string script = "";
            cacheKey = cacheKey.ToLowerInvariant(); //must be lower
            string hashCodeObject = (string)Services.Cache[IXNETROAjaxCacheType.AjaxHashListScript, cacheKey];
            // A missing hash leaves script empty, which forces a build below.
            if (!hashCodeObject.IsNullOrEmpty_IXNETRO<char>())
                script = (string)Services.Cache[IXNETROAjaxCacheType.AjaxHashType, hashCodeObject];


            if (script.IsNullOrEmpty_IXNETRO() || clearCache)
            {
                string modules = context.Request["Modules"];
                string methods = context.Request["Methods"];
                string jQueryPrefix = context.Request["jQueryPrefix"];

                AjaxScripts ajaxScriptsControl = new AjaxScripts();
                ajaxScriptsControl.PageCacheKey = cacheKey;
                // A page name ending in '_min', such as 'scripts_min', asks for minified output
                // regardless of the global setting, which the override flag below allows.
                ajaxScriptsControl.Minify = pageName.ToLowerInvariant().EndsWith("_min");
                ajaxScriptsControl.OverrideGlobalMinifyConfiguration = true;
                ajaxScriptsControl.UseJsInServer = true;
                ajaxScriptsControl.Modules = modules;
                ajaxScriptsControl.Methods = methods;

                if (!jQueryPrefix.IsNullOrEmpty_IXNETRO())
                    ajaxScriptsControl.JqueryPrefix = jQueryPrefix;


                // The control is rendered into a writer that discards its output; the script comes
                // from the cache entries the rendering leaves behind, which are read back just
                // below.
                HtmlTextWriter textWriter = new HtmlTextWriter(TextWriter.Null);
                // Removing the old key-to-hash entry first means the lookup after rendering sees
                // only what this render recorded.
                Services.Cache.Remove(IXNETROAjaxCacheType.AjaxHashListScript, cacheKey);
                ajaxScriptsControl.RenderControl(textWriter);
                hashCodeObject = (string)Services.Cache[IXNETROAjaxCacheType.AjaxHashListScript, cacheKey];
                script = (string)Services.Cache[IXNETROAjaxCacheType.AjaxHashType, hashCodeObject];
            }


            // Writes the script only if one was found or built; otherwise returning false leaves
            // the request unhandled.
            if (!script.IsNullOrEmpty_IXNETRO())
            {
                context.Response.Write(script);

                return true;
            }
            #endregion
            #endregion
            return false;
        }

        /// <summary>
        /// Chooses one of three paths. A script request has no call name and a class name starting
        /// with the default script name; a request with no call name otherwise goes straight to the
        /// configured web handlers; anything else is a method call. encontrado records whether the
        /// request was handled, and if it stays false the finally block delegates to the web
        /// handlers or writes the collected errors.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {

            AddHeaderIXNETRO("Start", "Starts at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
            // Raw timestamp kept for the End_Total_Time header, which ReturnElapsedTime computes.
            var initStopWatch = System.Diagnostics.Stopwatch.GetTimestamp();
            bool encontrado = false;


            // Collects error messages from every stage; they reach the client only when nothing
            // handled the request and no web handler is configured.
            StringBuilder erros = new StringBuilder();

            try
            {
                BasicAjaxMethodProperties ixnetroAjxWebPropt = new BasicAjaxMethodProperties();
                // Drops the extension and the character before it. With an extension configured
                // without its dot, '/app/Orders.ajax' becomes '/app/Orders', and the next line
                // keeps 'Orders'. If the extension is absent the index becomes -2, Substring
                // throws, and the outer catch reports it.
                ixnetroAjxWebPropt.ClassName = context.Request.Path.Substring(0, context.Request.Path.LastIndexOf(IXNETRO.Library.BLL.Parameter.GetAjaxExtension) - 1);
                ixnetroAjxWebPropt.ClassName = ixnetroAjxWebPropt.ClassName.Split('/').LastOrDefault();
                // A null call name means the request is not a method call; the branches below
                // decide what to do with it.
                ixnetroAjxWebPropt.MethodName = context.Request["IXNETROAjaxCallName"];

                if (IXNETRO.Library.BLL.Parameter.UseCompression)
                    context.AllowCompression_IXNETRO();

                if ((ixnetroAjxWebPropt.MethodName == null) && (ixnetroAjxWebPropt.ClassName.StartsWith(IXNETRO.Library.BLL.Parameter.GetDefaultScriptName)))
                {
                    AddHeaderIXNETRO("ScriptManager", "Starts at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                    encontrado = ProcessScriptCache(context, ixnetroAjxWebPropt.ClassName);
                    AddHeaderIXNETRO("ScriptManager", "End at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                }
                else
                {

                    // encontrado is set before the handlers run, so the finally block does not run
                    // them a second time even if all of them fail.
                    if (ixnetroAjxWebPropt.MethodName == null)
                    {
                        encontrado = true;
                        foreach (WebHandler webHand in IXNETRO.Library.BLL.Parameter.GetWebHandlers)
                        {
                            try
                            {
                                AddHeaderIXNETRO("Call_AnotherWebHandler_" + webHand.HandlerName, "called at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                                // Each configured handler is loaded by assembly name, found by
                                // type name ignoring case, and created through its parameterless
                                // constructor. HandlerType must equal 'ihttphandlerfactory'
                                // exactly to take the factory route; any other value is treated as
                                // a plain IHttpHandler.
                                var types = Assembly.Load(webHand.AssemblyName).GetTypes();
                                var type = types.Where(h => h.Name.ToLower() == webHand.HandlerName.ToLower()).FirstOrDefault();
                                var typeConstructor = type.GetConstructor(Type.EmptyTypes);

                                if (webHand.HandlerType.Equals("ihttphandlerfactory"))
                                {
                                    (typeConstructor.Invoke(new System.Object[] { }) as IHttpHandlerFactory).GetHandler(context, context.Request.RequestType, context.Request.RawUrl, context.Request.PhysicalApplicationPath).ProcessRequest(context);
                                }
                                else
                                {
                                    (typeConstructor.Invoke(new System.Object[] { }) as IHttpHandler).ProcessRequest(context);
                                }

                                AddHeaderIXNETRO("AnotherWebHandler_" + webHand.HandlerName, "Returns at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                            }
                            catch (Exception ex)
                            {
                                // A failing handler is recorded in headers and in erros, and the
                                // loop moves on to the next handler.
                                context.ClearError();
                                erros.Append("IXNETRO Error:" + ex.Message + "\n");
                                AddHeaderIXNETRO("ERROR_DATE_" + webHand.HandlerName, "Returns error at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                                AddHeaderIXNETRO("ERROR_DESC_" + webHand.HandlerName, "Error: " + ex.Message);
                            }
                        }
                    }
                    else
                    {
                        // Uses the same key format as AjaxMethodItem.Key: the trimmed class name
                        // followed by the trimmed call name.
                        string methodName = ixnetroAjxWebPropt.ClassName.Trim() + ixnetroAjxWebPropt.MethodName.Trim();

                        // The first method call in the process fills the cache from the full scan;
                        // later requests skip this step.
                        if (_listAjaxMethodItem == null)
                        {
                            GenerateAjaxCacheMethods();
                        }
                        if (Services.Cache.ContainsKey(IXNETROAjaxCacheType.AjaxHashMethod, methodName))
                        {
                            AddHeaderIXNETRO("Cache", "Starts at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                            AjaxMethodItem ajMethodItem = (AjaxMethodItem)Services.Cache[IXNETROAjaxCacheType.AjaxHashMethod, methodName];
                            encontrado = true;
                            AddHeaderIXNETRO("Cache", "Ends at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                            // Cached items keep their parameter list, so this path needs no
                            // reflection over the method.
                            ixnetroAjxWebPropt.Parameters = ajMethodItem.Parameters;

                            GetWebParameters(context, ajMethodItem.AjaxMethod, true, ref ixnetroAjxWebPropt);

                            AddHeaderIXNETRO("Parameters_Found", "Parameters found at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                            ParseWebParameters(ref ixnetroAjxWebPropt);
                            AddHeaderIXNETRO("Parameters_Parsed", "Parameters parsed at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                            // The attribute checks inside may return a substitute value without
                            // invoking the method; that value is serialized like a normal result.
                            object retorno = ExecuteAjaxMethod(ajMethodItem.Method, ixnetroAjxWebPropt.ParametersParsed);
                            AddHeaderIXNETRO("Method_Invoked", "Method invoked at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                            var serialized = Serialize(retorno, ajMethodItem.AjaxMethod.ResponseType, ajMethodItem.AjaxMethod.RequestType, ajMethodItem.AjaxMethod.IgnoreNullData, ajMethodItem.AjaxMethod.Indented, ixnetroAjxWebPropt.CallBackName);
                            context.Response.Write(serialized);
                            AddHeaderIXNETRO("Return_Data", "Returns serialized data at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                        }
                        else
                        {

                            // Reached when the key is not cached, for instance for a class with a
                            // blank WebName, whose cached key holds only the method name while the
                            // request key starts with the type name. Assemblies are scanned one by
                            // one, and the loop stops at the first method found and run.
                            foreach (Assembly asm in ListOfAssembly.Distinct())
                            {
                                IEnumerable<Type> types = null;
                                Type tipo = null;
                                MethodInfo method = null;
                                try { types = asm.GetTypes().Where(tp => tp.GetCustomAttributes(typeof(AjaxAtribute), true).Length > 0); }
                                catch { }

                                if (types == null)
                                    continue;

                                Func<object, AjaxAtribute> FuncReturnAjaxAtribute = (object t) =>
                                {
                                    try
                                    {
                                        var attr = t as AjaxAtribute;
                                        return new AjaxAtribute(attr.WebName, attr.GenerateJavaScriptMethod);
                                    }
                                    catch { }
                                    return null;
                                };
                                try
                                {
                                    // Matches the class name from the path against WebName
                                    // ignoring case, or against the type name when WebName is
                                    // blank. A type whose attribute copy is null throws here and
                                    // is reported by the catch below.
                                    var ajaxType = types.Select(x => new { Tip = x, IXNETROAtributo = FuncReturnAjaxAtribute(x.GetCustomAttributes(typeof(AjaxAtribute), true).FirstOrDefault()) }).Where(r => r.IXNETROAtributo.WebName.ToLower() == ixnetroAjxWebPropt.ClassName.ToLower() || (r.IXNETROAtributo.WebName.Trim().ToLower() == "" && r.Tip.Name.ToLower() == ixnetroAjxWebPropt.ClassName.ToLower())).FirstOrDefault();
                                    tipo = ajaxType != null ? ajaxType.Tip : null;

                                }
                                catch (Exception exc)
                                {
                                    context.ClearError();
                                    context.Response.ContentType = "text/plain";
                                    // The error text goes into the response, and the scan
                                    // continues with the next assembly.
                                    context.Response.Write("Response nameOfClass:" + ixnetroAjxWebPropt.ClassName + " erro:" + exc.Message);
                                }

                                if (tipo != null)
                                {
                                    AddHeaderIXNETRO("Class_Found", "Class found at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));

                                    // Several methods may answer to the same ixnetroAjxWebPropt.MethodName; the first one
                                    // found is called.

                                    try
                                    {
                                        // A method matches by CallName when UseVirtualName is set
                                        // and by its real name otherwise, both ignoring case. When
                                        // nothing matches, FirstOrDefault yields null, the access
                                        // to AjxMet throws, and the empty catch leaves method
                                        // null.
                                        method = (tipo.GetMethods().Where(ajx => ajx.GetCustomAttributes(typeof(AjaxMethod), true).Length > 0).Select(ajx => new { AjxMet = ajx, IxnetroAjxMet = ajx.GetCustomAttributes(typeof(AjaxMethod), true).Select(i => i as AjaxMethod).FirstOrDefault() }).Where(i => i.IxnetroAjxMet.CallName.ToLower() == ixnetroAjxWebPropt.MethodName.ToLower() && i.IxnetroAjxMet.UseVirtualName == true || (i.AjxMet.Name.ToLower() == ixnetroAjxWebPropt.MethodName.ToLower() && i.IxnetroAjxMet.UseVirtualName == false))).FirstOrDefault().AjxMet;
                                    }
                                    catch { }


                                    if (method != null)
                                    {
                                        AddHeaderIXNETRO("Method_Found", "Method found at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                                        var prts = method.GetParameters().Where(mt => !mt.IsRetval).OrderBy(mt => mt.Position).Select(mt => new IXNETRO.Library.Entities.Parameter(mt.Name, "", mt.Position, mt.ParameterType.Name, mt.ParameterType)).ToList();
                                        ixnetroAjxWebPropt.Parameters = prts;
                                        // First is used here because the method was selected for
                                        // carrying this attribute.
                                        var ajxConfig = method.GetCustomAttributes(typeof(AjaxMethod), true).Select<object, AjaxMethod>(i => i as AjaxMethod).First();
                                        encontrado = true;
                                        GetWebParameters(context, ajxConfig, true, ref ixnetroAjxWebPropt);
                                        AddHeaderIXNETRO("Parameters_Found", "Parameters found at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                                        ParseWebParameters(ref ixnetroAjxWebPropt);
                                        AddHeaderIXNETRO("Parameters_Parsed", "Parameters parsed at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                                        object retorno = ExecuteAjaxMethod(method, ixnetroAjxWebPropt.ParametersParsed);

                                        var ajaxItem = new AjaxMethodItem();
                                        // Stores the found method under the key format the cache
                                        // lookup uses, so the next call with this class and call
                                        // name takes the cached path.
                                        ajaxItem.Key = ixnetroAjxWebPropt.ClassName.Trim() + ixnetroAjxWebPropt.MethodName.Trim();
                                        ajaxItem.Method = method;
                                        ajaxItem.AjaxMethod = ajxConfig;
                                        ajaxItem.Parameters = prts;


                                        Services.Cache.Add(IXNETROAjaxCacheType.AjaxHashMethod, ajaxItem, ajaxItem.Key);
                                        // This is the same value that GetWebParameters stored in
                                        // CallBackName.
                                        string responseCallbackName = context.Request["IXNETROCallBackName"];

                                        var serialized = Serialize(retorno, ajxConfig.ResponseType, ajxConfig.RequestType, ajxConfig.IgnoreNullData, ajxConfig.Indented, responseCallbackName);
                                        context.Response.Write(serialized);

                                        AddHeaderIXNETRO("Return_Data", "Returns serialized data at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));

                                        // Stops at the first assembly that handled the call; later
                                        // assemblies are not searched.
                                        break;
                                    }
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the paths above ends here. Reflection wraps a method's own
                // exception in TargetInvocationException, so the real message shows up in the
                // numbered pairs; for example, two inner exceptions give ERROR_DESC, ERROR_DESC1
                // and ERROR_DESC2.
                context.ClearError();
                erros.Append("IXNETRO Error:" + ex.Message + "\n");
                AddHeaderIXNETRO("ERROR_DATE", "Returns error at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                AddHeaderIXNETRO("ERROR_DESC", "IXNETRO Error: " + ex.Message);
                var exception = ex.InnerException;
                int erCount = 1;
                while (exception != null)
                {
                    erros.Append("IXNETRO Error:" + exception.Message + "\n");
                    AddHeaderIXNETRO("ERROR_DATE" + erCount.ToString(), "Returns error at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                    AddHeaderIXNETRO("ERROR_DESC" + erCount.ToString(), "IXNETRO Error: " + exception.Message);
                    exception = exception.InnerException;
                    erCount = erCount + 1;
                }
            }
            finally
            {
                // Runs when no branch handled the request, including after an exception thrown
                // before encontrado was set.
                if (!encontrado)
                {
                    AddHeaderIXNETRO("Not_Found", "Not found any method at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                    foreach (WebHandler webHand in IXNETRO.Library.BLL.Parameter.GetWebHandlers)
                    {
                        try
                        {
                            AddHeaderIXNETRO("Call_AnotherWebHandler_" + webHand.HandlerName, "called at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                            var types = Assembly.Load(webHand.AssemblyName).GetTypes();
                            var type = types.Where(h => h.Name.ToLower() == webHand.HandlerName.ToLower()).FirstOrDefault();
                            var typeConstructor = type.GetConstructor(Type.EmptyTypes);

                            if (webHand.HandlerType.Equals("ihttphandlerfactory"))
                            {
                                (typeConstructor.Invoke(new System.Object[] { }) as IHttpHandlerFactory).GetHandler(context, context.Request.RequestType, context.Request.RawUrl, context.Request.PhysicalApplicationPath).ProcessRequest(context);
                            }
                            else
                            {
                                (typeConstructor.Invoke(new System.Object[] { }) as IHttpHandler).ProcessRequest(context);
                            }
                            AddHeaderIXNETRO("AnotherWebHandler_" + webHand.HandlerName, "Returns at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                        }
                        catch (Exception ex)
                        {
                            context.ClearError();
                            erros.Append("IXNETRO Error:" + ex.Message + "\n");
                            AddHeaderIXNETRO("ERROR_DATE_" + webHand.HandlerName, "Returns error at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                            AddHeaderIXNETRO("ERROR_DESC_" + webHand.HandlerName, "Error: " + ex.Message);
                        }
                    }

                    // Only when no handlers are configured are the collected errors written, as
                    // plain text, one character at a time from the builder.
                    if (IXNETRO.Library.BLL.Parameter.GetWebHandlers.Count == 0)
                    {
                        context.ClearError();
                        context.Response.ContentType = "text/plain";
                        erros.Append("IXNETRO Error: Not found this method!\n");
                        for (int i = 0; i < erros.Length; i++)
                            context.Response.Write(erros[i]);
                    }
                }
                AddHeaderIXNETRO("End", "End process at " + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fffff"));
                AddHeaderIXNETRO("End_Total_Time", "End process using " + ReturnElapsedTime(initStopWatch).ToString(Cult_En_US) + " miliseconds");
                // Ends the response on every path, so nothing later in the pipeline adds to it.
                context.Response.End();
            }


        }
        #endregion

        #region Sub Routines

        /// <summary>
        /// Fills ParametersParsed with values converted to each parameter's type. A method
        /// parameter with no request field of the same name produces no entry, so the array is
        /// shorter than the signature and MethodInfo.Invoke then rejects it. A name present twice
        /// in ParametersWeb yields two entries.
        /// </summary>
        private void ParseWebParameters(ref BasicAjaxMethodProperties basicAjaxMethodProperties)
        {

            // The two lists are joined by name and then ordered by position; taken in list order, one
            // parameter could be passed in place of another.
            basicAjaxMethodProperties.ParametersParsed = (from p in basicAjaxMethodProperties.Parameters
                                                          join pW in basicAjaxMethodProperties.ParametersWeb on p.Name.ToLower() equals pW.Name.ToLower()
                                                          select new { p, pW }).OrderBy(a => a.p.Position).Select(a => Parser(a.p.Type, a.pW.Value)).ToArray();

        }

        /// <summary>
        /// Builds ParametersWeb from the request, choosing sources by RequestType: Form reads form
        /// fields and posted files, Ajax_Request reads form fields, and Get reads the query string.
        /// With tunning false all three sources are read. The call-name and callback fields and
        /// unnamed entries are skipped, and every value is kept as a string except files.
        /// </summary>
        private void GetWebParameters(HttpContext context, IXNETRO.Library.Web.Ajax.AjaxMethod ajaxMethod, bool tunning, ref BasicAjaxMethodProperties basicAjaxMethodProperties)
        {
            #region Vars
            var callNameFieldName = "IXNETROAjaxCallName";
            var callbackFieldName = "IXNETROCallBackName";
            basicAjaxMethodProperties.ParametersWeb = new List<IXNETRO.Library.Entities.Parameter>();
            basicAjaxMethodProperties.CallBackName = context.Request["IXNETROCallBackName"];
            #endregion
            #region Get Webparameters

            if (ajaxMethod.RequestType == RequestType.Form || ajaxMethod.RequestType == IXNETRO.Library.Enums.RequestType.Ajax_Request || !tunning)
                for (int i = 0; i < context.Request.Form.Count; i++)
                {
                    var fieldName = context.Request.Form.AllKeys[i];

                    if (fieldName != null && !fieldName.Equals(callNameFieldName) && !fieldName.Equals(callbackFieldName))
                    {
                        var valueOfField = context.Request.Form[fieldName];

                        // Position is the index within its own collection only; ParseWebParameters
                        // ignores it and orders by the method's parameter positions instead.
                        IXNETRO.Library.Entities.Parameter p = new IXNETRO.Library.Entities.Parameter(fieldName, valueOfField, i, "string", typeof(string));
                        basicAjaxMethodProperties.ParametersWeb.Add(p);
                    }
                }


            if (ajaxMethod.RequestType == RequestType.Get || !tunning)
                for (int i = 0; i < context.Request.QueryString.Count; i++)
                {
                    var fieldName = context.Request.QueryString.AllKeys[i];

                    if (fieldName != null && !fieldName.Equals(callNameFieldName) && !fieldName.Equals(callbackFieldName))
                    {
                        var valueOfField = context.Request.QueryString[fieldName];

                        IXNETRO.Library.Entities.Parameter p = new IXNETRO.Library.Entities.Parameter(fieldName, valueOfField, i, "string", typeof(string));
                        basicAjaxMethodProperties.ParametersWeb.Add(p);
                    }
                }

            if (ajaxMethod.RequestType == RequestType.Form || !tunning)
            {
                for (int i = 0; i < context.Request.Files.Count; i++)
                {
                    HttpPostedFile h = context.Request.Files[i];
                    // The file object itself is the value; Parser's default branch fails the
                    // string cast for it and passes the object through unchanged.
                    IXNETRO.Library.Entities.Parameter p = new IXNETRO.Library.Entities.Parameter(context.Request.Files.AllKeys[i], h, i, "HttpPostedFile", typeof(HttpPostedFile));
                    basicAjaxMethodProperties.ParametersWeb.Add(p);
                }
            }
            #endregion
        }

        /// <summary>
        /// Runs the method's BaseAttributeIXNETRO attributes in ascending Hierarchy order before
        /// invoking it. A failed Authorization or Permission returns its fixed result, and a
        /// CacheResult hit returns the stored value; in each of these cases the method is not
        /// called. The method is invoked with a null target, so only static methods can be called.
        /// </summary>
        private object ExecuteAjaxMethod(System.Reflection.MethodInfo method, object[] parameters)
        {
            object[] functionVerificatoins = method.GetCustomAttributes(typeof(BaseAttributeIXNETRO), true);
            foreach (object attribute in functionVerificatoins.OrderBy(a => (a as BaseAttributeIXNETRO).Hierarchy))
            {
                if (attribute is Authorization)
                {
                    if ((attribute as Authorization).IsAuthorized())
                        continue;
                    else
                        return Authorization.UnauthorizedValue;
                }
                if (attribute is Permission)
                {
                    var perm = attribute as Permission;
                    if (perm.HasPermission(perm.Value1, perm.Value2, perm.Value3, perm.Value4))
                        continue;
                    else
                        return Permission.UnallowedResult;
                }
                if (attribute is CacheResult)
                {
                    // The key joins a prefix derived from the method with a part derived from the
                    // converted arguments, so calls with different arguments are cached
                    // separately.
                    var fullKey = CacheResult.GetKeyPrefix(method) + CacheResult.GetKey(parameters);

                    var cacheResult = CacheResult.GetCache((attribute as CacheResult).ContainerType, fullKey);
                    if (cacheResult != null)
                        return cacheResult;
                }
            }

            var retorno = method.Invoke(null, parameters);
            // Reached only after a real call; the result is stored in every CacheResult
            // attribute's container under the same key the lookup uses.
            foreach (CacheResult cacheResult in functionVerificatoins.OfType<CacheResult>())
                Services.Cache.Add(cacheResult.ContainerType, retorno, CacheResult.GetKeyPrefix(method) + CacheResult.GetKey(parameters));
            return retorno;
        }


        /// <summary>
        /// Chooses the conversion by Type.Name, so only the listed simple types are parsed
        /// directly; nullable types, enums and classes go to the default branch. The Parse calls
        /// use the current thread culture, so '1,5' and '1.5' are read differently depending on the
        /// server culture.
        /// </summary>
        private object Parser(Type type, object value)
        {
            string typeName = type.Name;
            switch (typeName)
            {
                case "Byte":
                    return byte.Parse(value.ToString());
                case "Int16":
                    return Int16.Parse(value.ToString());
                case "Int32":
                    return Int32.Parse(value.ToString());
                case "Int64":
                    return Int64.Parse(value.ToString());
                case "Decimal":
                    return decimal.Parse(value.ToString());
                case "Single":
                    return float.Parse(value.ToString());
                case "Double":
                    return Double.Parse(value.ToString());
                case "Boolean":
                    return bool.Parse(value.ToString());
                case "Char":
                    return char.Parse(value.ToString());
                case "DateTime":
                    return DateTime.Parse(value.ToString());
                case "String":
                    return value.ToString();
                default:
                    // Other types are read as JSON; if the value is not a string or not valid JSON
                    // for the type, the raw value is returned unchanged.
                    try{ return Deserialize((string)value, type); }
                    catch{ return value; }
                    
            }
        }

        /// <summary>
        /// Turns the result into response text according to responseType; a responseType not listed
        /// below returns an empty string.
        /// </summary>
        public string Serialize(object objectToSerialize, ResponseType responseType, RequestType requestType, bool ignoreNullData, bool indented, string callbackName)
        {

            var result = "";
            switch (responseType)
            {
                case IXNETRO.Library.Enums.ResponseType.Json:
                    JsonSerializerSettings settingsJson = new JsonSerializerSettings();

                    if (ignoreNullData)
                        settingsJson.NullValueHandling = NullValueHandling.Ignore;
                    else
                        settingsJson.NullValueHandling = NullValueHandling.Include;

                    // Json and JsonP use the same converter set, writing dates in JavaScript
                    // constructor form and enums by name.
                    settingsJson.Converters.Add(new JavaScriptDateTimeConverter());
                    settingsJson.Converters.Add(new EntityKeyMemberConverter());
                    settingsJson.Converters.Add(new DataSetConverter());

                    settingsJson.Converters.Add(new StringEnumConverter());
                    settingsJson.Converters.Add(new EnumerableConverter());

                    result = JsonConvert.SerializeObject(objectToSerialize, indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None, settingsJson);
                    break;
                case IXNETRO.Library.Enums.ResponseType.JsonP:
                    JsonSerializerSettings settingsJsonP = new JsonSerializerSettings();

                    if (ignoreNullData)
                        settingsJsonP.NullValueHandling = NullValueHandling.Ignore;
                    else
                        settingsJsonP.NullValueHandling = NullValueHandling.Include;

                    settingsJsonP.Converters.Add(new JavaScriptDateTimeConverter());
                    settingsJsonP.Converters.Add(new EntityKeyMemberConverter());
                    settingsJsonP.Converters.Add(new DataSetConverter());


                    settingsJsonP.Converters.Add(new StringEnumConverter());
                    settingsJsonP.Converters.Add(new EnumerableConverter());

                    result = JsonConvert.SerializeObject(objectToSerialize, indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None, settingsJsonP);

                    if (requestType != RequestType.Form)
                    {
                        if (!IsValidCallbackName(callbackName))
                            throw new ArgumentException("Invalid callback name.", "callbackName");
                        result = "/**/" + callbackName + "(" + result + ")";
                    }
                    break;
                case IXNETRO.Library.Enums.ResponseType.Text:
                    // Plain ToString of the result.
                    result = objectToSerialize.ToString();
                    break;
                case IXNETRO.Library.Enums.ResponseType.Xml:
                    MemoryStream ms = new MemoryStream();
                    // The serializer is built for the result's runtime type, and a fixed namespace
                    // prefix is declared on the root.
                    XmlSerializer xs = new XmlSerializer(objectToSerialize.GetType());
                    XmlSerializerNamespaces xsns = new XmlSerializerNamespaces();
                    xsns.Add("IXNETRO", "http://www.vendor.example");

                    XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding(false));
                    xs.Serialize(xtw, objectToSerialize, xsns);
                    // Reads the bytes after serialization; the writer's encoding emits no BOM.
                    result = Encoding.UTF8.GetString(ms.ToArray());

                    break;
            }
            return result;
        }

        /// <summary>
        /// Accepts only letters, digits, '_', '$' and '.', so 'app.cb_1' passes and 'cb();x' fails.
        /// Null or empty names are accepted, and char.IsLetterOrDigit also admits non-ASCII
        /// letters.
        /// </summary>
        private static bool IsValidCallbackName(string callbackName)
        {
            if (string.IsNullOrEmpty(callbackName))
                return true;
            foreach (char c in callbackName)
            {
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '.'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Deserializes the specified <paramref name="jsonText"/> to <paramref name="valueType"/>.
        /// </summary>
        /// <param name="jsonText">JSON content.</param>
        /// <param name="valueType">The type value.</param>
        /// <returns>The deserialized instance.</returns>
        public object Deserialize(string jsonText, Type valueType)
        {
            // Null values leave members at their defaults, unknown JSON members are ignored, and
            // existing objects are replaced rather than reused or appended to.
            var serializer = new JsonSerializer();
            serializer.NullValueHandling = NullValueHandling.Ignore;
            serializer.ObjectCreationHandling = ObjectCreationHandling.Replace;
            serializer.MissingMemberHandling = MissingMemberHandling.Ignore;
            serializer.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            StringReader stringReader = new StringReader(jsonText);
            JsonTextReader jsonReader = new JsonTextReader(stringReader);
            var retornar = serializer.Deserialize(jsonReader, valueType);
            jsonReader.Close();
            return retornar;
        }
        #endregion

        /// <summary>
        /// A new handler instance is used per request, so no request state is shared through
        /// instance fields; only the static lists and the cache are shared.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        #region IRouteHandler Members

        /// <summary>
        /// Route data is not used; the new handler reads everything from the request.
        /// </summary>
        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return new AjaxHandler();
        }

        #endregion


        #region Nested type: BasicAjaxMethodProperties

        /// <summary>
        /// Per-request state passed between ProcessRequest, GetWebParameters and
        /// ParseWebParameters. ClassName and MethodName come from the URL and the call-name field,
        /// Parameters from the method signature, ParametersWeb from the request, and
        /// ParametersParsed holds the final argument array.
        /// </summary>
        private class BasicAjaxMethodProperties
        {
            public string CallBackName { get; set; }
            public string ClassName { get; set; }
            public string MethodName { get; set; }
            public List<IXNETRO.Library.Entities.Parameter> Parameters { get; set; }
            public List<IXNETRO.Library.Entities.Parameter> ParametersWeb { get; set; }
            public object[] ParametersParsed { get; set; }
        }

        #endregion
    }
}
