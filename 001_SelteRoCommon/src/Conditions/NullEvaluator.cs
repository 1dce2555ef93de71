/*
 * A fallback evaluator that passes every check, with or without a portal id, and is returned when
 * no evaluator can be created.
 */
using DotNetNuke.Entities.Portals;

namespace SelteRo.Common.Conditions
{
    public class NullEvaluator : IConditionEvaluator, IPortalConditionEvaluator
    {
        public ConditionDefinition Definition { get; set; }

        public bool Evaluate()
        {
            return true;
        }

        public bool Evaluate(int portalId)
        {
            return true;
        }
    }
}
