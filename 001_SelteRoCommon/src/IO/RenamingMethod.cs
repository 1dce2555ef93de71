namespace SelteRo.Common.IO
{
    /// <summary>
    /// How an upload gets its name when a file of that name exists.
    /// </summary>
    public enum RenamingMethod
    {
        Overwrite,
        PatternRename,
        WindowsRename,
        DateTimeRename
    }
}
