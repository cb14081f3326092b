/*
 * Reads the library's settings from appSettings every time a property is read; nothing is cached,
 * so a changed config value is seen at once. String settings are trimmed and fall back to a
 * default when unset. Comma lists are lower-cased with blank entries dropped. Boolean settings go
 * through Config, and the two Override settings stay nullable. The validate method and the web
 * handlers are parsed from text on each call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using IXNETRO.Library.Configuration;
using IXNETRO.Library.Entities;

namespace IXNETRO.Library.BLL
{
    /// <summary>
    /// The library's settings, read from the appSettings keys "IXNETRO.Library.&lt;name&gt;".
    /// </summary>
    public static class Parameter
    {
        private const string Prefix = "IXNETRO.Library.";

        private static string GetSetting(string name)
        {
            return ConfigurationManager.AppSettings[Prefix + name];
        }

        private static string GetSetting(string name, string defaultValue)
        {
            var value = GetSetting(name);
            // A value that is used is trimmed; a value the check treats as empty gives the
            // default.
            return value.IsNullOrEmpty_IXNETRO(true) ? defaultValue : value.Trim();
        }

        /// <summary>
        /// A comma-separated setting as a lower-cased list; empty when unset.
        /// </summary>
        private static List<string> GetList(string name)
        {
            // For example, " A, b ,,C " gives ["a", "b", "c"]: the empty entry is dropped after
            // trimming.
            return GetSetting(name, "").Split(',').Select(i => i.Trim().ToLowerInvariant()).Where(i => i.Length > 0).ToList();
        }

        public static string GetAjaxExtension
        {
            get { return GetSetting("AjaxExtension", "ajax"); }
        }

        public static string GetDefaultScriptName
        {
            get { return GetSetting("DefaultScriptName", "IXNETROScripts"); }
        }

        public static bool UseCompression
        {
            // An unset key gives false; text that bool.Parse rejects throws FormatException
            // whenever the property is read.
            get { return Config.GetNullableBoolean(Prefix + "UseCompression") ?? false; }
        }

        public static bool EnableAjaxScriptClearCache
        {
            get { return Config.GetNullableBoolean(Prefix + "EnableAjaxScriptClearCache") ?? false; }
        }

        public static bool? OverrideMinifyOption
        {
            // Stays null when unset, so callers can tell "no override" apart from an explicit
            // false.
            get { return Config.GetNullableBoolean(Prefix + "OverrideMinifyOption"); }
        }

        public static bool? OverrideUseJsServerOption
        {
            get { return Config.GetNullableBoolean(Prefix + "OverrideUseJsServerOption"); }
        }

        public static List<string> GetCompanyToIgnore
        {
            get { return GetList("CompanyToIgnore"); }
        }

        public static List<string> GetAssemblies
        {
            get { return GetList("Assemblies"); }
        }

        public static List<string> PermittedCacheKeyList
        {
            get { return GetList("PermittedCacheKeyList"); }
        }

        /// <summary>
        /// How many cache keys may share one script; 0 sets no limit.
        /// </summary>
        public static int MaxScriptKeyCacheForHash
        {
            // Text that is not an integer throws FormatException here. The test configuration sets
            // 3.
            get { return int.Parse(GetSetting("MaxScriptKeyCacheForHash", "0")); }
        }

        /// <summary>
        /// The handlers a request falls through to, from entries "AssemblyName,HandlerName,HandlerType"
        /// separated by ';'.
        /// </summary>
        public static List<WebHandler> GetWebHandlers
        {
            get
            {
                // For example, "Lib, Main , Page;" gives one WebHandler with AssemblyName "Lib",
                // HandlerName "Main" and HandlerType "page". An entry with fewer than three comma
                // parts throws IndexOutOfRangeException.
                return GetSetting("WebHandlers", "").Split(';').Where(i => !i.IsNullOrEmpty_IXNETRO(true)).Select(i => i.Split(','))
                    .Select(i => new WebHandler() { AssemblyName = i[0].Trim(), HandlerName = i[1].Trim(), HandlerType = i[2].Trim().ToLowerInvariant() }).ToList();
            }
        }

        /// <summary>
        /// The public static bool method named "Namespace.Type.Method, Assembly"; null when unset.
        /// </summary>
        public static Func<bool> GetValidateMethod()
        {
            var value = GetSetting("ValidateMethod");
            if (value.IsNullOrEmpty_IXNETRO(true))
                return null;
            var parts = value.Split(',');
            var fullName = parts[0].Trim();
            // For example, "MyApp.Security.Check, MyApp" gives the type name "MyApp.Security,
            // MyApp" and the method name "Check". Without an assembly part, only the type name is
            // used.
            var typeName = fullName.Substring(0, fullName.LastIndexOf('.')) + (parts.Length > 1 ? "," + parts[1] : "");
            // Passing true makes Type.GetType throw when the type cannot be found.
            var method = Type.GetType(typeName, true).GetMethod(fullName.Substring(fullName.LastIndexOf('.') + 1), BindingFlags.Public | BindingFlags.Static);
            // Delegate.CreateDelegate throws if no public static method was found, or if its
            // signature is not bool with no parameters.
            return (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), method);
        }

        public static string GetUnauthorizedEntity()
        {
            var value = GetSetting("UnauthorizedEntity");
            // Returns the value untrimmed, or null when unset.
            return value.IsNullOrEmpty_IXNETRO() ? null : value;
        }
    }
}
