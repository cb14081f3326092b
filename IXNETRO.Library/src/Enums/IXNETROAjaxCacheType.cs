namespace IXNETRO.Library.Enums
{
    public enum IXNETROAjaxCacheType
    {
        AjaxHashMethod,
        AjaxHashListScript,
        AjaxHashType,
        AjaxHashListScriptCounter,
        /// <summary>
        /// Results kept by the CacheResult attribute.
        /// </summary>
        AjaxCacheResult
    }
}
