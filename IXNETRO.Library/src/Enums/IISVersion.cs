/*
 * The IIS version a call targets; the tests use IIS6 and IIS7.
 */
namespace IXNETRO.Library.Enums
{
    public enum IISVersion
    {
        IIS5,
        IIS6,
        IIS7
    }
}
