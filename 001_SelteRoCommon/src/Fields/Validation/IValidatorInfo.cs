/*
 * Parameter lookup for a validator; GetRequiredParam takes a default value for the requested
 * parameter.
 */
namespace SelteRo.Common.Fields.Validation
{
	public interface IValidatorInfo
	{
		string GetParam(string name);

		string GetRequiredParam(string name, string defaultValue);
	}
}
