using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Web;

namespace IXNETRO.Library
{
    public static class Extensions
    {
        private static readonly HashSet<string> PrimitiveTypeNames = new HashSet<string>
        {
            "Byte", "Int16", "Int32", "Int64", "Decimal", "Single", "Double", "Boolean", "Char", "DateTime", "String"
        };

        /// <summary>
        /// With trim, a string of white space counts as empty.
        /// </summary>
        public static bool IsNullOrEmpty_IXNETRO(this string value, bool trim = false)
        {
            return trim ? string.IsNullOrWhiteSpace(value) : string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrEmpty_IXNETRO<T>(this IEnumerable<T> value)
        {
            return value == null || !value.Any();
        }

        /// <summary>
        /// True for the type names that AjaxHandler parses directly; every other type is sent as JSON.
        /// </summary>
        public static bool IsPrimitive_IXNETRO(this string typeName)
        {
            return PrimitiveTypeNames.Contains(typeName);
        }

        /// <summary>
        /// Compresses the response with gzip or deflate when the request accepts it; only the first
        /// call in a request does anything.
        /// </summary>
        public static void AllowCompression_IXNETRO(this HttpContext context)
        {
            const string itemKey = "IXNETRO.Compression";
            var acceptEncoding = (context.Request.Headers["Accept-Encoding"] ?? "").ToLowerInvariant();
            if (context.Items.Contains(itemKey))
                return;
            context.Items[itemKey] = true;

            if (acceptEncoding.Contains("gzip"))
            {
                context.Response.Filter = new GZipStream(context.Response.Filter, CompressionMode.Compress);
                context.Response.AppendHeader("Content-Encoding", "gzip");
            }
            else if (acceptEncoding.Contains("deflate"))
            {
                context.Response.Filter = new DeflateStream(context.Response.Filter, CompressionMode.Compress);
                context.Response.AppendHeader("Content-Encoding", "deflate");
            }
        }
    }
}
