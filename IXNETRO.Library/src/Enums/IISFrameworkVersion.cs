/*
 * The .NET versions an application or pool can run, or none.
 */
namespace IXNETRO.Library.Enums
{
    public enum IISFrameworkVersion
    {
        V1_0,
        V1_1,
        V2_0,
        V4_0,
        NO_MANAGED_CODE
    }
}
