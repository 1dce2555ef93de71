using ElveZa.Lib.Helpers.Types;
using System;
using System.Linq;
using System.Web;

namespace SelteRo.Common.Actions {
    /// <summary>
    /// The base interface for the Action info object.
    /// </summary>
    public interface IActionInfoBase {
        /// <summary>
        /// Gets or sets the action id. An action can be independent reused by multiple blocks i.e. an email report is usually sent regardless of
        /// the source i.e. a button click, form submission, double click of an object etc.
        /// </summary>
        int Id { get; set; }

        /// <summary>
        /// Gets or sets the type of action  i.e. just send an email report or send and save a message etc.
        /// </summary>
        string ActionType { get; set; }

        /// <summary>
        /// The description of the action
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// A C# expression that decides if this action is executed.
        /// If empty, the action gets always executed.
        /// </summary>
        string Condition { get; set; }

        /// <summary>
        /// Specifies if the action is (soft) deleted
        /// </summary>
        bool IsDeleted { get; set; }

        /// <summary>
        /// The order of the actions when there are multiple actions for the same block
        /// </summary>
        int OrderIndex { get; set; }

        /// <summary>
        /// The definition (i.e. designer code producer) for the action
        /// </summary>
        ActionDefinition Definition { get; }

        /// <summary>
        /// Gets the action parameters of this action
        /// </summary>
        SettingsDictionary Parameters { get; set; }

        /// <summary>
        /// The method that executes the action
        /// </summary>
        IActionResult Execute(ActionContext context);

        /// <summary>
        /// The implementor class of this action
        /// </summary>
        IActionImpl GetExecutableAction(ActionContext context);

        /// <summary>
        /// Called after the object has been loaded from the database
        /// </summary>
        void OnPostLoad();

        /// <summary>
        /// Save the object to the database
        /// </summary>
        void Save();

        /// <summary>
        /// Deletes the object from the database. If triggers depend on this action, an excpetion is generated.
        /// </summary>
        void Delete();
    }
}
