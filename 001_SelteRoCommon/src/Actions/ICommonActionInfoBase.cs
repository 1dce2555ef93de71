namespace SelteRo.Common.Actions {


    /// <summary>
    /// The interface for common per portal actions for this application.
    /// </summary>
    public interface ICommonActionInfoBase : IActionInfoBase {
        /// <summary>
        /// Gets or sets the action error message for this action. If this is set, on error, a window with this text gets always shown.
        /// </summary>
        string ActionErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the reference count for the DB entry. A new entry has always 1, and increased when copying.
        /// </summary>
        int RefCount { get; set; }
    }
}
