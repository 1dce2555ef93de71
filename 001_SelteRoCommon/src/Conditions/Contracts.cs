using System.Collections.Generic;

namespace SelteRo.Common.Conditions
{
    public interface IConditionEvaluator
    {
        bool Evaluate();
    }

    /// <summary>
    /// A condition that depends on the portal.
    /// </summary>
    public interface IPortalConditionEvaluator
    {
        bool Evaluate(int portalId);
    }

    /// <summary>
    /// A condition of a config folder's definitions, given its definition and the app.
    /// </summary>
    public interface IConfigFolderConditionEvaluator : IConditionEvaluator
    {
        ConditionDefinition Definition { get; set; }
        AppInfo AppInfo { get; set; }
    }

    public interface IConfigConditionsFactory
    {
        IConditionEvaluator GetEvaluator(ConditionDefinition definition);
    }

    /// <summary>
    /// A definition that applies only where its conditions hold.
    /// </summary>
    public interface IConditionedDefinition
    {
        List<ConditionDefinition> Conditions { get; set; }
    }
}
