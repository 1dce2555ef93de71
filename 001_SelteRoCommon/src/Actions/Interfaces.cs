using ElveZa.Lib.Helpers.Types;
using System.Web;

namespace SelteRo.Common.Actions {
    /// <summary>
    /// The interface that must be implemented for creating a new action
    /// </summary>
    public interface IActionImpl {
        /// <summary>
        /// Initializes the action. This method will be called always after the creation of the action.
        /// </summary>
        /// <param name="actionTypeSettings">The action type level settings</param>
        /// <param name="actionSettings">The action instance level settings</param>
        void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings);

        /// <summary>
        /// This method is called when the action is executed
        /// </summary>
        /// <param name="context">Opaque context information as it pertains to type of action (eg: Validation)</param>
        /// <returns>The action result</returns>
        IActionResult Execute(ActionContext context);
    }

    /// <summary>
	/// A unwrappable adapter provides the means for the caller to access the inner implemenation
	/// of the adapter
	/// </summary>
    public interface IUnwrapableActionAdapter {
        /// <summary>
        /// With recursive set, nested adapters are unwrapped too, down to an implementation of T.
        /// </summary>
        T Unwrap<T>(bool recursive) where T : class;
    }
}
