using System.Collections.Generic;
using SelteRo.Common.Config;

namespace SelteRo.Common.Actions
{
    /// <summary>
    /// An action type as its definition describes it: the class that runs it, its settings, its
    /// parameters and the output tokens it sets.
    /// </summary>
    public class ActionDefinition
    {
        public string Id { get; set; }

        /// <summary>
        /// Results cached for this action type depend on this key.
        /// </summary>
        public string CacheKey { get; set; }

        public string TypeStr { get; set; }

        /// <summary>
        /// The action runs in the browser; its type implements IClientActionImpl.
        /// </summary>
        public bool IsClientAction { get; set; }

        public StringsDictionary Settings { get; set; } = new StringsDictionary();

        public List<ParameterDefinition> Parameters { get; set; } = new List<ParameterDefinition>();

        public List<ParameterDefinition> Output { get; set; } = new List<ParameterDefinition>();
    }

    /// <summary>
    /// An action implementation that runs in the browser.
    /// </summary>
    public interface IClientActionImpl : IActionImpl
    {
    }

    /// <summary>
    /// A result written to the response at once, while the action chain goes on.
    /// </summary>
    public interface IFlushableActionResult : IActionResult
    {
    }
}

namespace SelteRo.Common.Actions.Result
{
    /// <summary>
    /// A result after which the page does not render.
    /// </summary>
    public interface IStopRender
    {
    }
}
