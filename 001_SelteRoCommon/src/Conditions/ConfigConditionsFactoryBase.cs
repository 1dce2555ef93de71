/*
 * A base class for condition factories, plus an extension that reaches the portal-evaluator method
 * through an IConfigConditionsFactory reference.
 */
namespace SelteRo.Common.Conditions
{
    public abstract class ConfigConditionsFactoryBase : IConfigConditionsFactory
    {
        public abstract IConditionEvaluator GetEvaluator(ConditionDefinition definition);

        public abstract IPortalConditionEvaluator GetPortalEvaluator(ConditionDefinition definition);
    }

    public static class ConfigConditionsFactoryExtensions
    {
        public static IPortalConditionEvaluator GetPortalEvaluator(this IConfigConditionsFactory conditionsFactory, ConditionDefinition definition)
        {
            // Any factory not derived from ConfigConditionsFactoryBase is rejected with
            // ArgumentException instead of being asked for a portal evaluator.
            if (!(conditionsFactory is ConfigConditionsFactoryBase factory))
                throw new System.ArgumentException("Provided value must inherit from ConfigConditionsFactoryBase.", nameof(conditionsFactory));
            return factory.GetPortalEvaluator(definition);
        }

    }
}
