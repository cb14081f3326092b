/*
 * The kinds of IIS entry that a listing or lookup asks for.
 */
namespace IXNETRO.Library.Enums
{
    public enum IISType
    {
        Site,
        Application,
        VirtualDirectory
    }
}
