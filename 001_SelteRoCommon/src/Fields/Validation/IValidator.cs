/*
 * Checks a field within an action context, using the validator's info settings.
 */
using SelteRo.Common.Actions;

namespace SelteRo.Common.Fields.Validation
{
	public interface IValidator
	{
		ValidationResult Validate(ActionContext context, IField field, IValidatorInfo vldInfo);
	}
}
