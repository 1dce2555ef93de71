/*
 * Declares the result that actions return, a client-side variant that also carries executable code
 * and an action type, and an enum of parameter scopes.
 */
using System;
using System.Web;

namespace SelteRo.Common.Actions {
    public interface IActionResult {
        void Execute(HttpContext httpContext, ActionContext context);
        string ToJson(ActionContext context);
    }

    public interface IClientActionResult : IActionResult {
        string ExecutableCode { get; set; }

        string ActionType { get; set; }
    }

    public enum eActionParameterScope : int {
        Type = 0,
        Instance,
        Any
    }
}
