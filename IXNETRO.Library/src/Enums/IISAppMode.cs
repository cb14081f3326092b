/*
 * The pipeline modes an IIS application pool can run in.
 */
namespace IXNETRO.Library.Enums
{
    public enum IISAppMode
    {
        Integrated,
        Classic
    }
}
