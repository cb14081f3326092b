namespace IXNETRO.Library.Entities
{
    /// <summary>
    /// A handler that AjaxHandler hands a request on to; HandlerType is "ihttphandler" or
    /// "ihttphandlerfactory".
    /// </summary>
    public class WebHandler
    {
        public string HandlerName { get; set; }
        public string AssemblyName { get; set; }
        public string HandlerType { get; set; }
    }
}
