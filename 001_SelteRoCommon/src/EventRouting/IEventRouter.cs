/*
 * Turns action event arguments into an action result.
 */
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;

namespace SelteRo.Common.EventRouting
{
    public interface IEventRouter
    {
        IActionResult ProcessActionEvent(ActionEventArguments args);
    }
}
