using System.Linq;
using DotNetNuke.Services.Scheduling;

namespace SelteRo.Common
{
    /// <summary>
    /// Various scheduling utility
    /// </summary>
    public static class ScheduleUtils
    {
        /// <summary>
        ///  Check to see if an assembly already has an scheduled task
        /// </summary>
        /// <param name="schType"></param>
        public static bool HasScheduledTask(string schType)
        {
            // Type names are compared with all spaces removed, so assembly-qualified names match
            // regardless of spacing after commas.
            return (from object item in SchedulingProvider.Instance().GetSchedule()
                    select (ScheduleItem)item
                    into scheduleItem
                    where scheduleItem.TypeFullName.Replace(" ", "") == schType.Replace(" ", "")
                    select scheduleItem).Any();
        }
    }
}
