/*
 * Defines the service methods the tests deploy into the site, each exposed by attributes on its
 * class and method. Together they cover a blank web name, a virtual call name, text and XML
 * answers, parsing of many parameter types, and the Authorization, Permission and CacheResult
 * gates. m_runs is the only state kept between calls.
 */
using System;
using System.Globalization;
using IXNETRO.Library.Attributes;
using IXNETRO.Library.Enums;
using IXNETRO.Library.Web.Ajax;

namespace SiteServices
{
    public class Point
    {
        public int X { get; set; }
    }

    /// <summary>
    /// With a blank web name, the tests still reach this class as Blank.ajax.
    /// </summary>
    [AjaxAtribute("", true)]
    public class Blank
    {
        [AjaxMethod(RequestType = RequestType.Get)]
        public static string Echo(string text, bool loud)
        {
            return loud ? text.ToUpperInvariant() : text;
        }
    }

    [AjaxAtribute("Checks", true)]
    public class Checks
    {
        /// <summary>
        /// Counts real executions across all calls. An answer served from the cache therefore
        /// repeats an old count.
        /// </summary>
        private static int m_runs;

        /// <summary>
        /// The tests reach this method only as Twice; the name Double falls through to the fallback
        /// handler.
        /// </summary>
        [AjaxMethod(RequestType = RequestType.Get, UseVirtualName = true, CallName = "Twice")]
        public static int Double(int n)
        {
            return 2 * n;
        }

        [AjaxMethod(RequestType = RequestType.Get, ResponseType = ResponseType.Text)]
        public static string Types(byte b, short s, long l, decimal d, float f, double x, char c, DateTime t, Point p)
        {
            // The invariant culture keeps dots in decimals and fixes the date format, so the
            // expected string never depends on the machine's locale. A null p throws here.
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7:yyyy-MM-dd}|{8}", b, s, l, d, f, x, c, t, p.X);
        }

        [AjaxMethod(RequestType = RequestType.Get, ResponseType = ResponseType.Text)]
        public static string Plain(string text)
        {
            return text;
        }

        [AjaxMethod(RequestType = RequestType.Get, ResponseType = ResponseType.Xml)]
        public static Point Xml(int x)
        {
            return new Point { X = x };
        }

        [Authorization]
        [AjaxMethod(RequestType = RequestType.Get)]
        public static string Secret()
        {
            return "secret";
        }

        [Permission(Value1 = "admin")]
        [AjaxMethod(RequestType = RequestType.Get)]
        public static string Admin()
        {
            return "admin";
        }

        // Authorization runs before Permission, which runs before CacheResult.
        [CacheResult]
        [Permission(Value1 = "admin")]
        [Authorization]
        [AjaxMethod(RequestType = RequestType.Get)]
        public static string Counted(int n)
        {
            m_runs++;
            // For example, the first run with n = 1 gives "1 after 1 runs".
            return n + " after " + m_runs + " runs";
        }
    }
}
