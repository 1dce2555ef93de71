using System;
using System.Collections.Generic;

namespace SelteRo.Common.Actions
{
	[Serializable]
	public class ActionList<T>: List<T>
		where T: IActionInfoBase
	{
		public ActionList()
			: base()
		{
		}

		public ActionList(IEnumerable<T> enumerable)
			: base(enumerable)
		{
		}

		/// <summary>
		/// Runs actions in list order and returns the first non-null result. Null means every
		/// action ran without producing one.
		/// </summary>
		public IActionResult Execute(ActionContext context)
		{
            foreach (var action in this)
            {
                var result = action.Execute(context);
                if (result != null)
                    return result;
            }

		    return null;
		}

        /// <summary>
        /// Position of the action whose Id equals the context's current action id (the
        /// "_CurrentActionID" an executing action sets). Returns -1 when that value is missing,
        /// unparsable, -1 or matches no action.
        /// </summary>
        public int IndexOfFirstActionToRun(ActionContext context)
        {
            var currentActionStr = ConvertUtils.ToStringOrDefault(context["_CurrentActionID"], null);
            if (string.IsNullOrEmpty(currentActionStr))
                return -1;

            int currentAction = -1;
            if (!int.TryParse(ConvertUtils.ToStringOrDefault(context["_CurrentActionID"], null), out currentAction))
                return -1;

            if (currentAction == -1)
                return -1;

            for (int i = 0; i < Count; i++)
            {
              if (this[i].Id == currentAction)
                  return i;
            }

            return -1;
        }

        public void ClearDeleted()
        {
            RemoveAll(x => x.IsDeleted);
        }
	}
}
