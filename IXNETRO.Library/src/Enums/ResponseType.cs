/*
 * The formats an Ajax method can answer in, such as JSONP.
 */
namespace IXNETRO.Library.Enums
{
    public enum ResponseType
    {
        Json,
        JsonP,
        Text,
        Xml
    }
}
