/*
 * Builds and renders JavaScript client proxies for server classes and methods marked with Ajax
 * attributes, so page scripts can call those methods through jQuery. Render settles minification
 * and server-hosted script mode from the global Parameter overrides and the control's properties.
 * It then either writes a script tag for a script already cached on the server, or calls
 * ProcessRequest to build the script text. ProcessRequest scans the loaded assemblies, filters
 * them by Modules and Methods, and hands each exposed method to CreateFunction, which picks a
 * matching CreateParms and CreateFunctionBody pair. The builders share _jqueryprefix, HostName,
 * ListKeys and the _hasList flag, and Render reads the last two after ProcessRequest returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Xml;
using System.Text;
using System.Reflection;
using IXNETRO.Library.Entities;
using IXNETRO.Library.BLL;
using IXNETRO.Library.Web.Ajax;
using IXNETRO.Library.Enums;
using IXNETRO.Library.Utils;
using Parameter = IXNETRO.Library.BLL.Parameter;
using EntityParameter = IXNETRO.Library.Entities.Parameter;

namespace IXNETRO.Library.Web.WebControls
{
    ///<summary>
    ///Class used to create the javascript for ajax requests by control
    ///</summary>
	[
	ToolboxData("<{0}:IXNETROScripts runat=server ></{0}:IXNETROScripts>")
	]
    public class AjaxScripts : WebControl
    {
        /// <summary>
        /// Default jQuery location. Render writes it as a script tag ahead of the generated code
        /// unless JqueryPath is set blank.
        /// </summary>
        private string _jquerypath = "http://ajax.googleapis.com/ajax/libs/jquery/1.4.2/jquery.min.js";
        /// <summary>
        /// Name of the jQuery global written into every generated call. Render resets it to
        /// "jQuery" when it is blank.
        /// </summary>
        private string _jqueryprefix = "jQuery";
        /// <summary>
        /// Root JavaScript object that every generated class object is attached to. When it is
        /// empty, the class objects become globals.
        /// </summary>
        private string _enterpriseprefix = "IXNETRO";
        /// <summary>
        /// Filled on first read of HostName. Null means it has not been computed yet for this
        /// request.
        /// </summary>
        private string _hostname = null;
        /// <summary>
        /// Set by the CreateParms builders when any parameter is non-primitive and needs the
        /// __MTNtoSource serializer. Render checks it to decide whether to emit that helper.
        /// Nothing in this class sets it back to false.
        /// </summary>
        private bool _hasList = false;
        /// <summary>
        /// Set in Render from the browser name reported for the current request.
        /// </summary>
        private bool _isIE = false;

        private string _strToSource = @"
function __MTNtoSource(obj, debug)
        {
            var hexDigits = '0123456789ABCDEF';
            function ToHex(d)
            {
                return hexDigits[d >> 4] + hexDigits[d & 0x0F];
            }
            function Escape(strValue)
            {
                return strValue.replace(/[\x00-\x1F\\""]/g, function(x) {  if (x == '""' || x == ""\\"") return ""\\"" + x; return ""\\u00"" + ToHex(x.charCodeAt(0)); })
            }

            var indent, indentValue;
            if ((debug == null || debug == undefined || debug == false) && debug != '')
            {
                indentValue = '';
                indent = ''; 
            }
            else
            {
                indent = '\n';
                indentValue = '\t';
            }
            

            function GetObject(obj, indent)
            {
                if (obj instanceof Date)
                {
                    return '""\/Date(' + Escape(obj.getTime().toString()) + ')\/""';
                }
                if (typeof obj == 'string')
                {
                    return '""' + Escape(obj) + '""';
                }
                
                if (obj instanceof Array)
                {
                    result = indent + '[';
                    for (var i = 0; i < obj.length; i++)
                    {
                        if (i > 0)
                            result += ',';
                        result += indent + indentValue + GetObject(obj[i], indent + indentValue);
                    }
                    result += indent + ']';
                    return result;
                }
                var result = '';
                if (obj !== null && typeof obj == 'object')
                {
                    result += indent + '{';
                    var j = 0;
                    for (var property in obj)
                    {
                        if (j > 0)
                            result += ',';
                        result += indent + indentValue + '""' + Escape(property) + '"":' + GetObject(obj[property], indent + indentValue);
                        j++;
                    }
                    result += indent + '}';
                }
                else
                {
                    result += obj;
                }
                return result.replace(/,(\n?\s*)([\]}])/g, '$1$2');
            }
            var retVal = GetObject(obj, indent).replace(/,$/, '');
            return retVal;
        }";

        /// <summary>
        /// Class and method names emitted by ProcessRequest, with duplicates skipped on insert. In
        /// server script mode Render sorts and joins them into a hash that names the stored script
        /// content.
        /// </summary>
        private List<string> ListKeys = new List<string>();

        /// <summary>
        /// Property that store the Host name
        /// </summary>
        protected string HostName
        {
            // Used as the base of every generated request URL, in the form
            // HostName/Class.extension.
            get
            {
                // Computed once per control instance and reused by every CreateFunctionBody call.
                if (_hostname == null)
                {
                    // Keeps scheme, host and path and drops the query. Apostrophes become %27
                    // because the value is placed inside single-quoted JavaScript strings.
                    _hostname = Context.Request.Url.GetLeftPart(UriPartial.Path).Replace("'", "%27");
                    _hostname = _hostname.Substring(0, _hostname.LastIndexOf('/'));
                }
                return _hostname;
            }
        }

        #region [    Configurations    ]
        /// <summary>
        /// Define the location of the Jquery
        /// </summary>
        [DefaultValue("http://ajax.googleapis.com/ajax/libs/jquery/1.4.2/jquery.min.js")]
        [Category("Configuration")]
        [Localizable(true)]
        [Bindable(false)]
        public string JqueryPath
        {
            // A blank value stops Render from writing the jQuery script tag, in both the early
            // cached path and the normal path.
            get { return _jquerypath; }
            set { _jquerypath = value; }
        }

        /// <summary>
        /// Define the Jquery prefix, by default this properti is jQuery, but case it needs can be overrided 
        /// </summary>
        [DefaultValue("jQuery")]
        [Category("Configuration")]
        [Localizable(true)]
        [Bindable(false)]
        public string JqueryPrefix
        {
            // In server script mode Render adds a jQueryPrefix query argument only when this
            // differs from "jQuery".
            get { return _jqueryprefix; }
            set { _jqueryprefix = value; }
        }

        /// <summary>
        /// Enterprise prefix, this prefix will be used to create all scripts that will be called on page. The default value of this property is IXNETRO
        /// </summary>
        [DefaultValue("IXNETRO")]
        [Category("Configuration")]
        [Localizable(true)]
        [Bindable(false)]
        public string EnterprisePrefix
        {
            // ProcessRequest and the builders prepend this plus a dot to class names. For example,
            // with prefix IXNETRO and class Users, functions are defined as IXNETRO.Users.Method.
            get { return _enterpriseprefix; }
            set { _enterpriseprefix = value; }
        }

        /// <summary>
        /// List of modules that will be showed on page. If no value is passed all configured modules will be shown.
        /// By programming, the list must have full names of the class. To set the list you may pass the module names comma separated 
        /// </summary>
        [DefaultValue("")]
        [Category("Configuration")]
        [Localizable(true)]
        [Bindable(false)]
        public string Modules
        {
            // Split on commas and trimmed in ProcessRequest, then each entry is compared
            // case-sensitively with the class's WebName (or its type name). In server script mode
            // the value with commas and spaces removed also feeds the derived cache key.
            get;
            set;
        }

        /// <summary>
        /// List of methods that will be showed on page. If no value is passed all configured methods on selected modules will be shown.
        /// By programming, the list must have full names of the method. To set the list you may pass the method names comma separated 
        /// </summary>
        [DefaultValue("")]
        [Category("Configuration")]
        [Localizable(true)]
        [Bindable(false)]
        public string Methods
        {
            // Each comma-separated entry takes the form name|requestType|responseType, and only
            // the name is required. The name is matched case-insensitively against CallName or the
            // method name, and the other two parts go to AdjustScriptMethodByDemand.
            get;
            set;
        }

        /// <summary>
        /// Minify the js see http://en.wikipedia.org/wiki/Minification_(programming) for more info
        /// </summary>
        [DefaultValue(false)]
        [Category("Configuration")]
        [Localizable(true)]
        [Bindable(false)]
        public bool Minify
        {
            // Takes effect when the global minify override is unset, or when
            // OverrideGlobalMinifyConfiguration is true while the global override is false.
            get;
            set;
        }

        /// <summary>
        /// Override the global minify option, , see http://en.wikipedia.org/wiki/Minification_(programming) for more info
        /// </summary>
        [DefaultValue(false)]
        [Category("Configuration")]
        [Localizable(true)]
        [Bindable(false)]
        public bool OverrideGlobalMinifyConfiguration
        {
            // Only matters when the global minify override is false. It then lets Minify decide
            // instead of forcing no minification.
            get;
            set;
        }

        /// <summary>
        /// use js in server side for html 5 browser, js and css is download to client and cached.
        /// </summary>
        [DefaultValue(false)]
        [Category("Configuration")]
        [Localizable(true)]
        [Bindable(false)]
        public bool UseJsInServer
        {
            // Takes effect only when the global server-script override is unset. A global true
            // forces server mode and a global false disables it.
            get;
            set;
        }

        /// <summary>
        /// A key to client side cache of js scripts, by default this key is created on IXNETRO, this properti can override default value. But the value
        /// of this property can\'t be equal of the values in PermittedCacheKeyList, this properti was created to control the client cache js.
        /// </summary>
        [DefaultValue("")]
        [Category("Configuration")]
        [Localizable(true)]
        [Bindable(false)]
        public string PageCacheKey
        {
            // Used as given, without hashing. When PermittedCacheKeyList is not empty, Render
            // requires the lowercased value to appear in it.
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Override Render for rendering scripts at moment default  
        /// </summary>
        /// <param name="writer"></param>
        protected override void Render(HtmlTextWriter writer)
        {
            // Relative URL of the server-hosted script: default script name, optional "_min", the
            // Ajax extension, then query arguments.
            var parmNameJsServer = string.Empty;
            StringBuilder strScripts;
            // A PageCacheKey that IsNullOrEmpty_IXNETRO(true) reports as empty becomes
            // string.Empty, so later code handles a single form of "no key".
            var cacheKey = PageCacheKey.IsNullOrEmpty_IXNETRO(true) ? string.Empty : PageCacheKey;

            if (_jqueryprefix.IsNullOrEmpty_IXNETRO(true))
            {
                _jqueryprefix = "jQuery";
            }

            // Exact, case-sensitive comparison with the browser name "IE".
            _isIE = HttpContext.Current.Request.Browser.Browser.Equals("IE");

            // A global override of true always minifies. With the override unset, Minify decides.
            // With the override false, Minify counts only if OverrideGlobalMinifyConfiguration is
            // set. Example: override false, Minify true and OverrideGlobal false gives false; the
            // same with OverrideGlobal true gives true.
            var minify = ((Parameter.OverrideMinifyOption ?? false) == true)
                              ? true
                              : (Minify && !Parameter.OverrideMinifyOption.HasValue) ? true : (OverrideGlobalMinifyConfiguration ? Minify : false);

            // Same precedence as minify but with no per-control escape. A global true forces
            // server mode, unset lets UseJsInServer decide, and false disables it.
            var useJsServerEfect = ((Parameter.OverrideUseJsServerOption ?? false) == true)
                                  ? true
                                  : (UseJsInServer && !Parameter.OverrideUseJsServerOption.HasValue) ? true : false;

            // Compression is switched on for the response before any script is written.
            if (Parameter.UseCompression)
            {
                HttpContext.Current.AllowCompression_IXNETRO();
            }

            // Server mode: the page gets a script tag pointing at a handler instead of inline
            // code, so the script can be cached on the client.
            if (useJsServerEfect)
            {
                // If the default script name were N and the extension E, a minified request would
                // yield N_min.E. The minified and plain variants are therefore fetched from
                // different names.
                parmNameJsServer = Parameter.GetDefaultScriptName
                                 + (minify ? "_min" : "")
                                 + "." + Parameter.GetAjaxExtension;

                // With no PageCacheKey, a key is derived from the filters or, failing those, from
                // the page's file path.
                if (cacheKey.IsNullOrEmpty_IXNETRO(true))
                {
                    // The ternary binds so that an empty Modules yields empty regardless of
                    // Methods. Example: Modules "A, B" with Methods "m1,m2" gives "ABm1m2";
                    // Modules empty with Methods "m1" gives "".
                    cacheKey = Modules.IsNullOrEmpty_IXNETRO(true) ? string.Empty : Modules.Replace(",", "").Replace(" ", "") +
                        (string.IsNullOrEmpty(Methods) ? string.Empty : Methods.Replace(",", "").Replace(" ", ""));

                    // With no module filter, each physical page file gets its own key. Context is
                    // used when the control has no Page.
                    if (cacheKey.IsNullOrEmpty_IXNETRO(true))
                    {
                        if (Page == null)
                        {
                            cacheKey = Context.Request.PhysicalPath;
                        }
                        else
                        {
                            cacheKey = Page.Request.PhysicalPath;
                        }
                    }

                    // The derived key is MD5-hashed over its UTF-8 bytes and URL-token encoded, so
                    // it fits in a query string whatever the path or filter text held.
                    cacheKey = HttpServerUtility.UrlTokenEncode(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(cacheKey)));
                }

                // The handler receives the key and uses it to find the stored script.
                parmNameJsServer += "?cacheKey=" + cacheKey;

                // Spaces are stripped so the filter lists travel as compact comma-separated query
                // values.
                if (!Modules.IsNullOrEmpty_IXNETRO(true))
                {
                    parmNameJsServer += "&Modules=" + Modules.Replace(" ", "");
                }

                // Same treatment as Modules; the "|" separators inside entries are kept.
                if (!Methods.IsNullOrEmpty_IXNETRO(true))
                {
                    parmNameJsServer += "&Methods=" + Methods.Replace(" ", "");
                }

                // The handler is told about a non-default jQuery name only when one is set.
                if (JqueryPrefix != "jQuery")
                {
                    parmNameJsServer += "&jQueryPrefix=" + JqueryPrefix;
                }

                // When a script is already stored for this key, generation is skipped entirely:
                // jQuery and the script tag are written and Render returns.
                if (Services.Cache.ContainsKey(Enums.IXNETROAjaxCacheType.AjaxHashListScript, cacheKey))
                {
                    if (!JqueryPath.IsNullOrEmpty_IXNETRO(true))
                    {
                        writer.Write(@"
<script type= 'text/javascript' language='javascript' src='" + JqueryPath + @"'></script>");
                    }

                    writer.Write(@"
<script src='" + parmNameJsServer + @"' type= 'text/javascript' language='javascript' ></script>");
                    return;
                }
            }

            // Returns null when no type asks for generation or when ProcessRequest hit an error.
            // In either case nothing further is written.
            strScripts = ProcessRequest(HttpContext.Current);

            if (strScripts != null && strScripts.Length > 0)
            {
                // __MTNtoSource must exist before any generated function serializes a
                // non-primitive argument.
                if (_hasList)
                {
                    // With the UseJsInServer property off, the helper goes into its own inline
                    // block. Otherwise it is prepended to the generated script so it is stored and
                    // served with it.
                    if (!UseJsInServer)
                    {
                        writer.Write(@"
<script type= 'text/javascript' language='javascript' >
 //<![CDATA[ 
// auxiliar functions to serialize list
");
                        if (minify)
                        {
                            // The helper is minified with the same minifier used for the generated
                            // functions.
                            writer.Write(JavaScriptMinifier.MinifyMSWay(_strToSource));
                        }
                        else
                        {
                            writer.Write(_strToSource);
                        }

                        writer.Write(
                        @"
//]]>
</script>
");
                    }
                    else
                    {
                        // Being part of strScripts, the helper is later minified and cached
                        // together with the functions.
                        strScripts.Insert(0, _strToSource);
                    }
                }

                //invoking the JQuery code 
                if (!JqueryPath.IsNullOrEmpty_IXNETRO(true))
                {
                    // jQuery has to load before the generated code, because that code calls the
                    // prefix function while building the namespace objects' members.
                    writer.Write(@"
<script type= 'text/javascript' language='javascript' src='" + JqueryPath + @"'></script>");
                }

                // Inline mode: the script is written inside a CDATA-wrapped block.
                if (!useJsServerEfect)
                {
                    writer.Write(
    @"
<script type= 'text/javascript' language='javascript' >
//<![CDATA[ 
");
                    if (minify)
                    {
                        writer.Write(JavaScriptMinifier.MinifyMSWay(strScripts.ToString()));
                    }
                    else
                    {
                        writer.Write(strScripts.ToString());
                    }

                    writer.Write(
    @"
//]]>
</script>
");
                }
                else
                {
                    // When the permitted list is not empty, a key outside it, compared lowercased,
                    // throws and stops rendering. This applies to both explicit and derived keys.
                    if (Parameter.PermittedCacheKeyList.Count() > 0)
                    {
                        if (Parameter.PermittedCacheKeyList.Where(x => x == (cacheKey.ToLowerInvariant())).Count() == 0)
                        {
                            throw new Exception("The cacheKey : " + cacheKey + " not exist in PermittedCacheKeyList.");
                        }
                    }

                    // First render for this key: the script is stored under a content hash, and
                    // the key is mapped to that hash.
                    if (!Services.Cache.ContainsKey(Enums.IXNETROAjaxCacheType.AjaxHashListScript, cacheKey.ToLowerInvariant()))
                    {
                        string hashKey;
                        var KeyString = string.Empty;

                        // Sorting and removing duplicates makes the string independent of
                        // discovery order. Example: ListKeys Users, Get, Add gives "AddGetUsers".
                        foreach (var i in ListKeys.OrderBy(x => x).Distinct().ToArray())
                        {
                            KeyString += i;
                        }

                        // MD5 of the name string, URL-token encoded. Pages whose keys differ but
                        // whose class and method sets match share one stored script.
                        hashKey = HttpServerUtility.UrlTokenEncode(new MD5CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(KeyString)));

                        //Checking max key provide by cacheKey
                        if (Parameter.MaxScriptKeyCacheForHash != 0)
                        {
                            // When MaxScriptKeyCacheForHash is not zero, this counts how many
                            // cache keys have mapped to the same hash. Example with limit 3: the
                            // first key stores 1, then 2 and 3, and a fourth new key sees 3 >= 3
                            // and throws.
                            if (Services.Cache.ContainsKey(IXNETROAjaxCacheType.AjaxHashListScriptCounter, hashKey))
                            {
                                int counter = (int)Services.Cache[IXNETROAjaxCacheType.AjaxHashListScriptCounter, hashKey];

                                if (counter >= Parameter.MaxScriptKeyCacheForHash)
                                {
                                    throw new Exception("MaxScriptKeyCacheForHash limit was reached for cachekey : " + cacheKey);
                                }

                                counter++;

                                // The count is replaced by removing and re-adding it under the
                                // same hash.
                                Services.Cache.Remove(IXNETROAjaxCacheType.AjaxHashListScriptCounter, hashKey);
                                Services.Cache.Add(IXNETROAjaxCacheType.AjaxHashListScriptCounter, counter, hashKey);
                            }
                            else
                            {
                                Services.Cache.Add(IXNETROAjaxCacheType.AjaxHashListScriptCounter, 1, hashKey);
                            }
                        }

                        // The script text is stored once per hash, minified if minify was chosen,
                        // and later keys reuse it.
                        if (!Services.Cache.ContainsKey(IXNETROAjaxCacheType.AjaxHashType, hashKey))
                        {
                            if (minify)
                            {
                                Services.Cache.Add(IXNETROAjaxCacheType.AjaxHashType, JavaScriptMinifier.MinifyMSWay(strScripts.ToString()), hashKey);
                            }
                            else
                            {
                                Services.Cache.Add(IXNETROAjaxCacheType.AjaxHashType, strScripts.ToString(), hashKey);
                            }
                        }

                        // The mapping is stored under the lowercased key, which is also the form
                        // checked against the permitted list and the cache before storing.
                        Services.Cache.Add(IXNETROAjaxCacheType.AjaxHashListScript, hashKey, cacheKey.ToLowerInvariant());
                    }

                    // In server mode the page always gets a script tag to the handler URL, whether
                    // or not the script was just stored.
                    writer.Write(@"
<script src='" + parmNameJsServer + @"' type= 'text/javascript' language='javascript' ></script>");
                }
            }
        }

        #region [   Area to create scripts  ]

        /// <summary>
        /// Method to adjust pubrequest of the client demand to ajax method available
        /// </summary>
        /// <param name="method">The method reference for alter</param>
        /// <param name="possibilities">The possibilites to adjust RequestType and ResponseType</param>
        private void AdjustScriptMethodByDemand(ref AjaxMethod method, string[] possibilities)
        {
            // The array comes from splitting one Methods entry on "|". Index 0 is the method name
            // and is skipped, index 1 sets the request type, index 2 sets the response type, and
            // further parts are ignored. Unknown words keep the attribute's value. Example:
            // "save|POST|text" gives Post and Text.
            for (int i = 0; i < possibilities.Length; i++)
            {
                switch (i)
                {
                    case 0:
                        continue;
                    case 1:
                        method.RequestType = possibilities[i].ToLowerInvariant() switch {
                                            "form" => RequestType.Form, 
                                            "get" => RequestType.Get, 
                                            "post" => RequestType.Post, 
                                            _ => method.RequestType
                                            };                        
                        break;
                    case 2:
                        method.ResponseType = possibilities[i].ToLowerInvariant() switch {
                                                "json" => ResponseType.Json, 
                                                "jsonp" => ResponseType.JsonP, 
                                                "text" => ResponseType.Text,
                                                "xml" => ResponseType.Xml,
                                                _ => method.ResponseType
                                            };
                        break;
                }
            }
        }

        /// <summary>
        /// Main method to generate javascript
        /// </summary>
        /// <param name="context">Web context</param>
        /// <returns>Scripts generated</returns>
        private StringBuilder ProcessRequest(HttpContext context)
        {
            // Any exception is reported as plain text in the response, and null is returned so
            // Render writes no script.
            try
            {
                var strScripts = new StringBuilder();
                var generateScripts = false;

                if (!string.IsNullOrEmpty(EnterprisePrefix))
                {
                    // The root object is created only if it is not already defined, so a second
                    // control or script on the same page does not replace it.
                    strScripts.Append(@"
if(" + EnterprisePrefix + " == undefined || " + EnterprisePrefix + " == null) var " + EnterprisePrefix + @" = function() { return this; }");
                }

                var modules = new List<string>();

                if (!string.IsNullOrEmpty(Modules))
                {
                    // An empty Modules leaves the list empty, which means no module filtering.
                    modules = Modules.Split(',').Select(mo => mo.Trim()).ToList();
                }

                var methods = new List<string>();

                if (!string.IsNullOrEmpty(Methods))
                {
                    methods = Methods.Split(',').Select(me => me.Trim()).ToList();
                }

                // Assemblies whose manifest module is an in-memory emitted module are left out of
                // the scan.
                var assembliesFiltered = AppDomain.CurrentDomain.GetAssemblies().Where(i => i.ManifestModule.ScopeName != ("RefEmit_InMemoryManifestModule"));
                var assemblies = new List<Assembly>();

                foreach (var asm in assembliesFiltered.Distinct())
                {
                    // The company attribute drives the ignore list. An assembly without one is
                    // never ignored on that ground.
                    var modulo = asm.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false).FirstOrDefault() as AssemblyCompanyAttribute;

                    try
                    {
                        // An assembly is ignored when an entry of GetCompanyToIgnore contains its
                        // lowercased company name and that name is not blank. Example: entry "abc
                        // corp" skips company "ABC". A null company throws inside the try, and the
                        // catch skips the assembly.
                        if (modulo != null && Parameter.GetCompanyToIgnore.Where(company => company.Contains(modulo.Company.ToLower())).Count() > 0 && !string.IsNullOrEmpty(modulo.Company.Trim()))
                        {
                            continue;
                        }
                        
                        // A non-empty GetAssemblies list keeps only assemblies whose lowercased
                        // simple name is a substring of some entry. An empty list keeps all that
                        // survived the company check.
                        if (Parameter.GetAssemblies.Count() > 0)
                        {
                            if (Parameter.GetAssemblies.Where(assembly => assembly.Contains(asm.GetName().Name.ToLower())).Count() > 0)
                            {
                                assemblies.Add(asm);
                            }
                        }
                        else
                        {
                            assemblies.Add(asm);
                        }
                    }
                    catch { }
                }

                foreach (var asm in assemblies)
                {
                    Type[] asmTypes = null;
                    // Assemblies whose types cannot be loaded are skipped whole rather than
                    // failing the whole render.
                    try { asmTypes = asm.GetTypes(); }
                    catch { }
                    if (asmTypes == null)
                        continue;

                    foreach (Type objType in asmTypes)
                    {
                        // Only types carrying an AjaxAtribute with GenerateJavaScriptMethod set
                        // are exposed. The first such attribute supplies WebName.
                        if (objType.GetCustomAttributes(typeof(AjaxAtribute), true).Length > 0)
                        {
                            if (objType.GetCustomAttributes(typeof(AjaxAtribute), true).Select(i => i as AjaxAtribute).Where(i => i.GenerateJavaScriptMethod).Count() > 0)
                            {
                                // Set before the module filter, so a page whose filter excludes
                                // every class still gets the root-object script rather than null.
                                generateScripts = true;

                                var ajaxAtribute = objType.GetCustomAttributes(typeof(AjaxAtribute), true).Select(i => i as AjaxAtribute).Where(i => i.GenerateJavaScriptMethod).FirstOrDefault();

                                // WebName, when set, is both the JavaScript object name and the
                                // URL segment the generated functions call.
                                var nameOfClass = string.IsNullOrEmpty(ajaxAtribute.WebName) ? objType.Name : ajaxAtribute.WebName;
                                var partEnterprisePrefix = !string.IsNullOrEmpty(EnterprisePrefix) ? EnterprisePrefix + "." : "";

                                //checking that the module is allowed
                                if (modules.Count > 0)
                                {
                                    // Case-sensitive exact match against the trimmed Modules
                                    // entries.
                                    if (modules.Where(v => v.Equals(nameOfClass)).Count() == 0)
                                    {
                                        continue;
                                    }
                                }

                                // Class names feed the content hash in Render.
                                if (!ListKeys.Contains(nameOfClass))
                                {
                                    ListKeys.Add(nameOfClass);
                                }

                                // Defines the class object only if missing. Example with prefix
                                // IXNETRO and class Users: if(IXNETRO.Users == undefined ||
                                // IXNETRO.Users == null) IXNETRO.Users = function() { return this;
                                // }
                                strScripts.AppendFormat("\n\t if(" + partEnterprisePrefix + "{0}  == undefined || " + partEnterprisePrefix + "{0}  == null) " + partEnterprisePrefix + "{0} = function() ", nameOfClass);

                                strScripts.Append("  { return this; }");

                                // Public methods, including inherited ones, are checked for the
                                // AjaxMethod attribute.
                                foreach (var method in objType.GetMethods().Distinct())
                                {
                                    // Only the first AjaxMethod attribute of a method is used.
                                    var ajaxMethod = method.GetCustomAttributes(typeof(AjaxMethod), true).Select(i => i as AjaxMethod).FirstOrDefault();

                                    if (ajaxMethod != null)
                                    {
                                        // UseVirtualName lets the JavaScript name and the posted
                                        // call name differ from the C# method name.
                                        var nameOfMethod = ajaxMethod.UseVirtualName ? ajaxMethod.CallName : method.Name;

                                        if (methods.Count > 0)
                                        {
                                            // Only the text before the first "|" is compared,
                                            // case-insensitively, against the exposed name.
                                            var methodPossibilites = methods.Where(v => v.ToLowerInvariant().Split('|')[0].Equals(nameOfMethod.ToLowerInvariant())).FirstOrDefault();

                                            if (methodPossibilites.IsNullOrEmpty_IXNETRO(true))
                                            {
                                                continue;
                                            }

                                            var possibilites = methodPossibilites.Split('|');

                                            // Request and response types are adjusted before the
                                            // GenerateJavaScriptMethod check and before
                                            // CreateFunction reads them.
                                            AdjustScriptMethodByDemand(ref ajaxMethod, possibilites);
                                        }

                                        if (ajaxMethod.GenerateJavaScriptMethod)
                                        {
                                            if (!ListKeys.Contains(nameOfMethod))
                                            {
                                                // Method names join the class names in the content
                                                // hash.
                                                ListKeys.Add(nameOfMethod);
                                            }

                                            // The return slot is excluded, and parameters are
                                            // ordered by position. The type name is kept because
                                            // it decides how each argument is marshalled.
                                            var parameters = method.GetParameters().Where(mt => !mt.IsRetval).OrderBy(mt => mt.Position).Select(mt => new EntityParameter(mt.Name, "", mt.Position, mt.ParameterType.Name, mt.ParameterType)).ToList();

                                            CreateFunction(ref strScripts, ajaxMethod, nameOfClass, nameOfMethod, parameters);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Null is returned when no class qualified, which tells Render to write nothing.
                return generateScripts ? strScripts : null;
            }
            catch (Exception ex)
            {
                // The error message is written into the response body as plain text.
                context.Response.ContentType = "text/plain";
                context.Response.Write("Error:" + ex.Message);

                return null;
            }
        }


        /// <summary>
        /// Writes "Prefix.Class.Method = function(" and then delegates. The chosen CreateParms
        /// appends the argument names, and the matching body closes the list with a callback
        /// argument and writes the function body.
        /// </summary>
        private void CreateFunction(ref StringBuilder strScripts, AjaxMethod method, string nameOfClass, string nameOfMethod, List<EntityParameter> parameters)
        {
            var strParams = new StringBuilder();
            var strScriptsAux = new StringBuilder();
            var parmsCallBack = string.Empty;
            var partEnterprisePrefix = !string.IsNullOrEmpty(EnterprisePrefix) ? EnterprisePrefix + "." : "";
            var totalParameters = parameters.Count();

            strScripts.AppendFormat ("\n\t\t " + partEnterprisePrefix + "{0}.{1} = function(", nameOfClass, nameOfMethod);

            // JsonP over Get stays JsonP and adds the callback name to the query string. JsonP
            // with any other request type is turned into a Form request with a Json response
            // before the switch.
            if (method.ResponseType == ResponseType.JsonP && method.RequestType == RequestType.Get)
            {
                parmsCallBack = " + '&IXNETROCallBackName=' + l_ixnetro_callbackName";
            }
            else if (method.ResponseType == ResponseType.JsonP)
            {
                method.RequestType = RequestType.Form;
                method.ResponseType = ResponseType.Json;
            }

            switch (method.RequestType)
            {
                case RequestType.Form:

                    // CreateParmsForm returns code that adds hidden inputs, and the body method
                    // inserts that code after the form exists.
                    strParams = CreateParmsForm(ref strScripts, nameOfClass, nameOfMethod, parameters);
                    CreateFunctionBodyForm(ref strScripts, method, nameOfClass, nameOfMethod, strParams, totalParameters);

                    break;
                case RequestType.Get:

                    // CreateParmsGet returns the query-string expression and fills strScriptsAux
                    // with serialization statements that must run before it.
                    strParams = CreateParmsGet(ref strScripts, nameOfClass, nameOfMethod, parmsCallBack, parameters, ref strScriptsAux);
                    CreateFunctionBodyGet(ref strScripts, method, nameOfClass, nameOfMethod, strParams, totalParameters, strScriptsAux);

                    break;
                case RequestType.Post:
                    // For JsonP request the javascript function MUST be GET,
                    // so it's req to be decided in runtime if is supposed to be POST or GET.                         
                    if (method.ResponseType == ResponseType.JsonP)
                    {
                        // JsonP Method with POST request is no supported. GET will be used instead
                        strParams = CreateParmsGet(ref strScripts, nameOfClass, nameOfMethod, parmsCallBack, parameters, ref strScriptsAux);
                        CreateFunctionBodyGet(ref strScripts, method, nameOfClass, nameOfMethod, strParams, totalParameters, strScriptsAux);
                    }
                    else
                    {
                        // CreateParmsPost returns the statements that declare the
                        // l_ixnetro_data2Send object posted by the body.
                        strParams = CreateParmsPost(ref strScripts, nameOfClass, nameOfMethod, parmsCallBack, parameters);
                        CreateFunctionBodyPost(ref strScripts, method, nameOfClass, nameOfMethod, strParams, totalParameters);
                    }

                    break;
            }
        }

        /// <summary>
        /// The generated function submits a hidden multipart form into a hidden iframe and passes
        /// the iframe body to the callback once it loads. This lets file inputs be sent.
        /// </summary>
        private void CreateFunctionBodyForm(ref StringBuilder strScripts, AjaxMethod method, string nameOfClass, string nameOfMethod, StringBuilder parameters, int ParameterCount)
        {
            var lineBreak1 = "\n\t\t ";
            var lineBreak2 = "\n\t\t\t ";
            var lineBreak3 = "\n\t\t\t\t ";
            var lineBreak4 = "\n\t\t\t\t\t ";
            var lURL = HostName;
            var lExt = Parameter.GetAjaxExtension;
            var IframeTargetId = "l_ixnetro_AjaxIframeTarget" + nameOfMethod;
            var formid = "l_ixnetro_frmIxnetroAjaxPostFormSubmit" + nameOfMethod;

            // The callback always comes last, after any method arguments written by
            // CreateParmsForm.
            strScripts.Append((ParameterCount > 0 ? "," : "") + "l_ixnetro_callback)");
            strScripts.Append(lineBreak1 + "{");

            // Requests go to HostName/Class.extension; the method to call travels in the
            // IXNETROAjaxCallName input.
            strScripts.AppendFormat(lineBreak2 + "var  l_ixnetro_url ='{0}/{1}.{2}';", lURL, nameOfClass, lExt);
            strScripts.Append(lineBreak2 + "var l_ixnetro_callbackToId = \'\'");
            strScripts.Append(lineBreak2 + "if(typeof(l_ixnetro_callback)!==\'string\')" + lineBreak2);
            // A non-string callback gets a random suffix from 0 to 999. A string callback is
            // itself used as the suffix for the iframe and form ids.
            strScripts.Append(lineBreak2 + "  l_ixnetro_callbackToId = '' + Math.floor(Math.random()*1000);");
            strScripts.Append(lineBreak2 + "else l_ixnetro_callbackToId = l_ixnetro_callback;");
            strScripts.Append(lineBreak2 + @"var l_ixnetro_iFrameId = '" + IframeTargetId + @"' + l_ixnetro_callbackToId;");

            // With ValidateCallBack, a string callback is wrapped in a function that evaluates
            // "name(l_ixnetro_data);". Example: "Users.onSaved" calls Users.onSaved with the
            // response.
            if (method.ValidateCallBack)
            {
                strScripts.Append(lineBreak2 + "if(typeof(l_ixnetro_callback) === \'string\')" + lineBreak2 + "{");
                strScripts.Append(lineBreak3 + "var l_ixnetro_fName = l_ixnetro_callback + '(l_ixnetro_data);';");
                strScripts.Append(lineBreak3 + "l_ixnetro_callback = function(l_ixnetro_data) { eval( l_ixnetro_fName);};" + lineBreak2 + "}");
            }

            // The iframe id varies per call, but its name is the fixed IframeTargetId, and that
            // name is what the form's target refers to.
            strScripts.Append(lineBreak2 + "var l_ixnetro_iframe = " + _jqueryprefix + "(\"" + "<iframe src=\'javascript:false;\' style=\'display:none\' width=\'0\' heigth=\'0\' id=\'\" + l_ixnetro_iFrameId + \"\' name=\'" + IframeTargetId + "\' /> \");");
            strScripts.Append(lineBreak2 + _jqueryprefix + "(l_ixnetro_iframe).hide(0);");

            strScripts.Append(lineBreak2 + _jqueryprefix + "(l_ixnetro_iframe).appendTo(\'body\');");

            var retValue = "";

            // Json responses are evaluated as a JavaScript expression taken from the iframe body
            // and passed on. Xml and Text responses pass the body HTML unchanged.
            switch (method.ResponseType)
            {
                case ResponseType.Json:
                case ResponseType.JsonP:

                    var responseFromServer = "l_ixnetro_ResponseFrom" + nameOfMethod;
                    retValue = "eval(\'var " + responseFromServer + " = \' + " + _jqueryprefix + "(this).contents().find(\'body\').html() + \';\');";
                    retValue += lineBreak4 + "l_ixnetro_callback(" + responseFromServer + ");";

                    break;
                case ResponseType.Xml:
                case ResponseType.Text:
                    retValue = "l_ixnetro_callback(" + _jqueryprefix + "(this).contents().find(\'body\').html());";
                    break;
            }

            // The iframe removes itself after delivering the response.
            retValue = retValue + lineBreak4 + _jqueryprefix + "(this).remove();";
            // The load handler is attached before the form is submitted, so the response load is
            // not missed.
            strScripts.Append(lineBreak2 + _jqueryprefix + "(l_ixnetro_iframe).load(function(){ " + lineBreak4 + retValue + lineBreak4 + "});");
            strScripts.Append(lineBreak2 + "var l_ixnetro_formId = '" + formid + @"' + l_ixnetro_callbackToId;");
            strScripts.Append(lineBreak2 + "var l_ixnetro_form = " + _jqueryprefix + "(\"" + "<form id=\'\" + l_ixnetro_formId + \"\' action=\'\" + l_ixnetro_url + \"\' method=\'post\' enctype=\'multipart/form-data\' target=\'" + IframeTargetId + "\' style=\'display:none\'> </form>\");");
            strScripts.Append(lineBreak2 + _jqueryprefix + "(l_ixnetro_form).appendTo(\'body\');");
            // The input-building code appends to l_ixnetro_form, so it must come after the form is
            // created and added to the page.
            strScripts.Append(parameters.ToString());
            // The form is removed right after submit, and the pending iframe load still receives
            // the response.
            strScripts.Append(lineBreak2 + "l_ixnetro_form.submit();");
            strScripts.Append(lineBreak2 + _jqueryprefix + "(l_ixnetro_form).remove();");
            strScripts.Append(lineBreak1 + "};");
        }


        /// <summary>
        /// The generated function sends l_ixnetro_data2Send with jQuery post, and then hands the
        /// result to the callback.
        /// </summary>
        private void CreateFunctionBodyPost(ref StringBuilder strScripts, AjaxMethod method, string nameOfClass, string nameOfMethod, StringBuilder parameters, int ParameterCount)
        {
            var lineBreak1 = "\n\t\t ";
            var lineBreak2 = "\n\t\t\t ";
            var lineBreak3 = "\n\t\t\t\t ";
            var lineBreak4 = "\n\t\t\t\t\t ";
            var lURL = HostName;
            var lExt = Parameter.GetAjaxExtension;

            strScripts.Append((ParameterCount > 0 ? "," : "") + "l_ixnetro_callback)");
            strScripts.Append(lineBreak1 + "{" + lineBreak2);

            // URL of the form HostName/Class.extension. The method name goes in the posted data,
            // not the URL.
            strScripts.AppendFormat("var l_ixnetro_url =\'{0}/{1}.{2}';", lURL, nameOfClass, lExt);

            if (method.ValidateCallBack)
            {
                // Create a anonym function to receive the callback in type method function or a object method like UserGroup.EspecificCAllback  
                strScripts.Append(lineBreak2 + "if(typeof(l_ixnetro_callback) === \'string\')" + lineBreak2 + "{");
                strScripts.Append(lineBreak3 + "var l_ixnetro_fName = l_ixnetro_callback + '(l_ixnetro_data);';");
                strScripts.Append(lineBreak3 + "l_ixnetro_callback = function(l_ixnetro_data) { eval(l_ixnetro_fName);};" + lineBreak2 + "}");
            }

            // These statements declare l_ixnetro_data2Send, which the post call below reads.
            strScripts.Append(lineBreak2 + parameters.ToString());
            strScripts.Append(lineBreak2 + _jqueryprefix + ".post(l_ixnetro_url,l_ixnetro_data2Send," + lineBreak3 + " function(l_ixnetro_data)" + lineBreak3 + "{");

            if (method.ResponseType == ResponseType.Json)
            {
                // Json responses are turned into a value by evaluating "var l_ixnetro_dataRet =
                // <response text>". Other types pass the data unchanged.
                strScripts.Append(lineBreak4 + "var l_ixnetro_evCallback = \'var l_ixnetro_dataRet =\' + l_ixnetro_data.toString();" + lineBreak4 + "eval(l_ixnetro_evCallback);");
            }
            else
            {
                strScripts.Append(lineBreak4 + "var l_ixnetro_dataRet = l_ixnetro_data;");
            }

            strScripts.Append(lineBreak4 + "l_ixnetro_callback(l_ixnetro_dataRet);");
            strScripts.Append(lineBreak3 + "});");
            strScripts.Append(lineBreak1 + "};");
        }

        /// <summary>
        /// JsonP builds a URL and loads it through a temporary script element. Other response types
        /// call jQuery get and hand the result to a callback.
        /// </summary>
        private void CreateFunctionBodyGet(ref StringBuilder strScripts, AjaxMethod method, string nameOfClass, string nameOfMethod, StringBuilder parameters, int ParameterCount, StringBuilder parametersAux)
        {
            var lineBreak1 = "\n\t\t ";
            var lineBreak2 = "\n\t\t\t ";
            var lineBreak3 = "\n\t\t\t\t ";
            var lineBreak4 = "\n\t\t\t\t\t ";
            var lURL = HostName;
            var lExt = Parameter.GetAjaxExtension;

            if (method.ResponseType == ResponseType.JsonP)
            {
                // For JsonP the last argument is l_ixnetro_callbackName, which is the variable the
                // parmsCallBack text from CreateFunction adds to the query.
                strScripts.Append((ParameterCount > 0 ? "," : "") + "l_ixnetro_callbackName)");
            }
            else {
                strScripts.Append((ParameterCount > 0 ? "," : "") + "l_ixnetro_callback)");
            }

            if (method.ResponseType == ResponseType.JsonP)
            {
                strScripts.Append(lineBreak1 + "{");

                // With CacheIE off, jQuery's global ajaxSetup disables caching. This affects later
                // jQuery requests on the page too.
                if (!method.CacheIE)
                {
                    strScripts.Append(lineBreak2 + _jqueryprefix + ".ajaxSetup({cache: false});");
                }

                if (method.ValidateCallBack)
                {
                    // When a function is passed, its name is read from its source text. Example:
                    // function onData(d){} gives "onData", and an anonymous function gives an
                    // empty name.
                    strScripts.Append(lineBreak2 + "if(" + _jqueryprefix + ".isFunction(l_ixnetro_callbackName) === true)" + lineBreak2 + "{");
                    strScripts.Append(lineBreak3 + "var l_ixnetro_fName = (\'\'+l_ixnetro_callbackName).match(/function\\s*([\\w\\$]*)\\s*\\(/);");
                    strScripts.Append(lineBreak3 + "l_ixnetro_callbackName = l_ixnetro_fName[1];" + lineBreak2 + "}");
                }

                // Serialization statements for non-primitive arguments must run before the URL
                // expression that reads their variables.
                strScripts.Append(parametersAux.ToString());

                // The format indexes are out of order: {3} is the extension and {2} is the query
                // expression. The query opens a quoted string that CreateParmsGet closes, giving
                // for example 'host/Users.ext?IXNETROAjaxCallName=Get' + '&id=' +
                // encodeURIComponent(id);
                strScripts.AppendFormat(lineBreak2 + "var l_ixnetro_url =\'{0}/{1}.{3}?{2};", lURL, nameOfClass, parameters.ToString(), lExt);

                strScripts.AppendFormat(lineBreak2 + "var l_ixnetro_strHead = 'head';");

                // A script element with the URL as src is appended to head and then removed
                // straight away, which sends the request.
                strScripts.Append(lineBreak2 + _jqueryprefix + "(\"" + "<script type=\'text/javascript\' />\").attr(\'src\',  l_ixnetro_url).appendTo(l_ixnetro_strHead).remove();");
            }
            else
            {
                
                strScripts.Append( lineBreak1 + "{" );

                if (!method.CacheIE)
                {
                    strScripts.Append(lineBreak2 + _jqueryprefix + ".ajaxSetup({cache: false});");
                }

                strScripts.Append(parametersAux.ToString());

                // Same URL shape as the JsonP branch, built after the serialization statements.
                strScripts.AppendFormat(lineBreak2 + "var l_ixnetro_url =\'{0}/{1}.{3}?{2};", lURL, nameOfClass, parameters.ToString(), lExt);

                if (method.ValidateCallBack)
                {
                    strScripts.Append(lineBreak2 + "if(typeof(l_ixnetro_callback) === \'string\')" + lineBreak2 + "{");
                    strScripts.Append(lineBreak3 + "var l_ixnetro_fName = l_ixnetro_callback + '(l_ixnetro_data);';");
                    strScripts.Append(lineBreak3 + "l_ixnetro_callback = function(l_ixnetro_data) { eval( l_ixnetro_fName);};" + lineBreak2 + "}");
                }

                // jQuery get fetches the URL, and the inner function converts the reply before
                // calling the callback.
                strScripts.Append(lineBreak2 + _jqueryprefix + ".get(l_ixnetro_url," + lineBreak3 + " function(l_ixnetro_data)" + lineBreak3 + "{");

                if (method.ResponseType == ResponseType.Json)
                {
                    // Json replies are evaluated as "var l_ixnetro_dataRet = <reply>;". Text and
                    // Xml are passed unchanged.
                    strScripts.Append(lineBreak4 + "var l_ixnetro_evCallback = \'var l_ixnetro_dataRet =\' + l_ixnetro_data.toString() + ';';" + lineBreak4 + "eval(l_ixnetro_evCallback);");
                }
                else
                {
                    strScripts.Append(lineBreak4 + "var l_ixnetro_dataRet = l_ixnetro_data ;");
                }

                strScripts.Append(lineBreak4 + "l_ixnetro_callback(l_ixnetro_dataRet);");
                strScripts.Append(lineBreak2 + "});");
            }

            strScripts.Append(lineBreak1 + "};");
        }

        /// <summary>
        /// Appends the JavaScript argument names to the signature in strScripts, and returns
        /// separate code that builds one hidden input per argument plus the call-name input.
        /// </summary>
        private StringBuilder CreateParmsForm(ref StringBuilder strScripts, string nameOfClass, string nameOfMethod, List<EntityParameter> parameters)
        {
            var strScriptsAux = new StringBuilder();
            var htmlInput = "ixnetroInput" + nameOfMethod;
            var lineBreak2 = "\n\t\t\t ";
            var lineBreak3 = "\n\t\t\t\t ";
            const string inputField = "IXNETROAjaxCallName";
            var callNameInput = htmlInput + inputField;

            // The hidden IXNETROAjaxCallName input carries the exposed method name, since the form
            // posts to the class URL only.
            strScriptsAux.Append(lineBreak2 + "var " + callNameInput + " = " + _jqueryprefix + "(\"" + "<input type=hidden\'\' name=\'" + inputField + "\' id\'" + callNameInput + "\' value=\'" + nameOfMethod + "\' /> \");");
            strScriptsAux.Append(lineBreak2 + _jqueryprefix + "(" + callNameInput + ").appendTo(l_ixnetro_form);");

            foreach (var parameter in parameters.OrderBy(i => i.Position))
            {
                // Parameters are ordered by position starting at 0, so only the first name is
                // written without a leading comma. Example: a, b and c become "a,b,c".
                if (parameter.Position == 0)
                {
                    strScripts.AppendFormat("{0}", parameter.Name);
                }
                else
                {
                    strScripts.AppendFormat(",{0}", parameter.Name);
                }

                var parameterInput = htmlInput + parameter.Name;

                // For an HttpPostedFile parameter, the JavaScript argument gets an "Id" suffix and
                // takes the id of a file input on the page. That input is moved into the form
                // under the parameter name, and a clone is left in its place. Example: parameter
                // file becomes argument fileId.
                if (parameter.TypeName == "HttpPostedFile")
                {
                    strScripts.AppendFormat("Id");

                    strScriptsAux.Append(lineBreak2 + "var " + parameterInput + "  = " + _jqueryprefix + "(\'#\' + " + parameter.Name + "Id);");
                    strScriptsAux.Append(lineBreak2 + "var " + parameterInput + "New  = " + _jqueryprefix + "(" + parameterInput + ").clone();");
                    strScriptsAux.Append(lineBreak2 + _jqueryprefix + "(" + parameterInput + ").before(" + parameterInput + "New);");
                    strScriptsAux.Append(lineBreak2 + _jqueryprefix + "(" + parameterInput + ").attr(\'name\',\'" + parameter.Name + "\');");
                    strScriptsAux.Append(lineBreak2 + _jqueryprefix + "(" + parameterInput + ").appendTo( l_ixnetro_form);");
                }
                else if (!parameter.TypeName.IsPrimitive_IXNETRO())
                {
                    // Non-primitive arguments that are not already strings are serialized with
                    // __MTNtoSource into a hidden input, so Render must emit the helper.
                    _hasList = true;
                    var lReferenceVariable = parameter.Name + "ixnetroJson";

                    strScriptsAux.Append(lineBreak2 + "var " + lReferenceVariable + "='';");
                    strScriptsAux.Append(lineBreak2 + "if(typeof " + parameter.Name + " !== 'string')" + lineBreak2 + "{");
                    strScriptsAux.Append(lineBreak3 + lReferenceVariable + @" = __MTNtoSource(" + parameter.Name + ");" + lineBreak2 + "}");
                    strScriptsAux.Append(lineBreak2 + "else " + lineBreak3 + lReferenceVariable + @"= " + parameter.Name + @";");
                    strScriptsAux.Append(lineBreak2 + "var " + parameterInput + "  = " + _jqueryprefix + "(\"" + "<input type=\'hidden\' name=\'" + parameter.Name + "\' id=\'" + parameterInput + "\' />\").val(" + lReferenceVariable + ");");
                    strScriptsAux.Append(lineBreak2 + _jqueryprefix + "(" + parameterInput + ").appendTo( l_ixnetro_form);");
                }
                else
                {
                    // Primitive arguments are written straight into the hidden input's value.
                    strScriptsAux.Append(lineBreak2 + "var " + parameterInput + "  = " + _jqueryprefix + "(\"" + "<input type=\'hidden\' name=\'" + parameter.Name + "\' id=\'" + parameterInput + "\' />\").val(" + parameter.Name + ");");
                    strScriptsAux.Append(lineBreak2 + _jqueryprefix + "(" + parameterInput + ").appendTo( l_ixnetro_form);");
                }
            }

            return strScriptsAux;
        }

        /// <summary>
        /// Returns the query-string expression for the URL, and adds serialization statements for
        /// non-primitive arguments to strScriptsAux through the ref parameter.
        /// </summary>
        private StringBuilder CreateParmsGet(ref StringBuilder strScripts, string nameOfClass, string nameOfMethod, string parmCallback, List<EntityParameter> parameters, ref StringBuilder strScriptsAux)
        {
            var strParams = new StringBuilder();
            var lineBreak2 = "\n\t\t\t ";
            var lineBreak3 = "\n\t\t\t\t ";

            // Starts inside a quoted JavaScript string that the body method opened, and closes it
            // after the method name. Each argument then adds " + '&name=' +
            // encodeURIComponent(value)".
            strParams.Append("IXNETROAjaxCallName=" + nameOfMethod + "'" + parmCallback);

            foreach (var parameter in parameters.OrderBy(i => i.Position))
            {                
                if (parameter.Position == 0)
                {
                    strScripts.AppendFormat("{0}", parameter.Name);
                }
                else
                {
                    strScripts.AppendFormat(",{0}", parameter.Name);
                }

                if (!parameter.TypeName.IsPrimitive_IXNETRO())
                {
                    // The serialized text is URL-encoded in the query like any other value.
                    _hasList = true;
                    var lReferenceVariable = parameter.Name + "l_ixnetro_Json";

                    strScriptsAux.Append(lineBreak2 + "var " + lReferenceVariable + @"='';");
                    strScriptsAux.Append(lineBreak2 + "if(typeof " + parameter.Name + " !== 'string')" + lineBreak2 + "{");
                    strScriptsAux.Append(lineBreak3 + lReferenceVariable + @" = __MTNtoSource(" + parameter.Name + ");" + lineBreak2 + "}");
                    strScriptsAux.Append(lineBreak2 + "else " + lineBreak3 + lReferenceVariable + @"= " + parameter.Name + @";");
                    strParams.Append(" + \'&" + parameter.Name + "=' + encodeURIComponent(" + lReferenceVariable + ")");
                }
                else
                {
                    strParams.Append(" + \'&" + parameter.Name + "=' + encodeURIComponent(" + parameter.Name + ")");
                }
            }

            return strParams;
        }

        /// <summary>
        /// Returns the statements that declare l_ixnetro_data2Send as an object literal, holding
        /// the call name and one property per argument. Serialization of non-primitive arguments is
        /// placed ahead of the literal.
        /// </summary>
        private StringBuilder CreateParmsPost(ref StringBuilder strScripts, string nameOfClass, string nameOfMethod, string parmCallback, List<EntityParameter> parameters)
        {
            var strScriptsAux = new StringBuilder();
            var lineBreak2 = "\n\t\t\t ";
            var lineBreak3 = "\n\t\t\t\t ";
            bool firstParameter = true;

            foreach (var parameter in parameters.OrderBy(i => i.Position))
            {
                if (parameter.Position == 0)
                {
                    strScripts.AppendFormat("{0}", parameter.Name);
                }
                else
                {
                    strScripts.AppendFormat(",{0}", parameter.Name);
                }

                if (!parameter.TypeName.IsPrimitive_IXNETRO())
                {
                    _hasList = true;
                    var lReferenceVariable = parameter.Name + "ixnetroJson";

                    var strGet = "";

                    strGet += lineBreak2 + "var " + lReferenceVariable + @"='';";
                    strGet += lineBreak2 + "if(typeof " + parameter.Name + " !== 'string')" + lineBreak2 + "{";
                    strGet += lineBreak3 + lReferenceVariable + @" = __MTNtoSource(" + parameter.Name + ");" + lineBreak2 + "}";
                    strGet += lineBreak2 + "else " + lineBreak3 + lReferenceVariable + @"= " + parameter.Name + @";" + lineBreak2;

                    // The literal is opened once, by whichever argument comes first.
                    if (firstParameter)
                    {
                        strScriptsAux.Append(lineBreak2 + "var l_ixnetro_data2Send  = {IXNETROAjaxCallName:\'" + nameOfMethod + "'" + parmCallback);
                        firstParameter = false;
                    }

                    strScriptsAux.Append("," + parameter.Name + ":" + lReferenceVariable);
                    // Insert at the start puts every serialization statement before the literal.
                    // Example: (int a, List b) gives the b serialization followed by var
                    // l_ixnetro_data2Send = {IXNETROAjaxCallName:'M',a:a,b:bixnetroJson};
                    strScriptsAux.Insert(0, strGet);
                }
                else
                {
                    if (firstParameter)
                    {
                        strScriptsAux.Append("var l_ixnetro_data2Send  = {IXNETROAjaxCallName:'" + nameOfMethod + "'" + parmCallback);
                        firstParameter = false;
                    }

                    strScriptsAux.Append("," + parameter.Name + ":" + parameter.Name);
                }
            }

            // A method with no arguments still sends a literal holding only the call name.
            if (firstParameter)
            {
                strScriptsAux.Append("var l_ixnetro_data2Send  = {IXNETROAjaxCallName:'" + nameOfMethod + "'" + parmCallback);
                firstParameter = false;
            }

            // Closes the literal. For non-JsonP requests parmCallback is empty, so this writes
            // "};".
            strScriptsAux.Append(parmCallback + "};");

            return strScriptsAux;
        }

        /// <summary>
        /// For JsonP, defines Prefix.Class.MethodRetCall as a function that alerts the data, and
        /// returns that name. Any other response type appends nothing and returns an empty string.
        /// </summary>
        private string CreateCallbackFunction(ref StringBuilder strScripts, ResponseType rtype, string nameOfClass, string nameOfMethod)
        {
            var partEnterprisePrefix = !string.IsNullOrEmpty(EnterprisePrefix) ? EnterprisePrefix + "." : "";
            var strRef = "";

            if (rtype == ResponseType.JsonP)
            {
                strRef = string.Format(partEnterprisePrefix + "{0}.{1}RetCall", nameOfClass, nameOfMethod);
                strScripts.Append("\n\t\t " + strRef + " = function(l_ixnetro_data)\n\t\t{\n\t\t\t alert(l_ixnetro_data); \n\t\t};");
            }

            return strRef;
        }

        #endregion
    }
}
