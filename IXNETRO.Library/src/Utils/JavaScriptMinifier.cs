namespace IXNETRO.Library.Utils
{
    public static class JavaScriptMinifier
    {
        /// <summary>
        /// Minifies a script with NUglify, the maintained fork of Microsoft's Ajax Minifier.
        /// </summary>
        public static string MinifyMSWay(string script)
        {
            return NUglify.Uglify.Js(script).Code;
        }
    }
}
