/*
 * A named field whose value is read from an action context.
 */
using SelteRo.Common.Actions;

namespace SelteRo.Common.Fields
{
	public interface IField
	{
		object GetValue(ActionContext context);

		string Name { get; }
	}
}
