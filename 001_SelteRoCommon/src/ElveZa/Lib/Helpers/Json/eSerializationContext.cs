namespace ElveZa.Lib.Helpers.Json
{
    /// <summary>
    /// Who a targeted serialization is for; All takes every property.
    /// </summary>
    public enum eSerializationContext
    {
        All = 0,
        FrontEnd = 1,
        Api = 2
    }
}
