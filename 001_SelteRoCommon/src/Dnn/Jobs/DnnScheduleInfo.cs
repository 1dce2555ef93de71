using SelteRo.Common.Orm.ActiveTable;

namespace SelteRo.Common.Dnn.Jobs
{
    /// <summary>
    /// Maps the platform's own schedule table, so field names must keep matching its columns.
    /// </summary>
    [Table("Schedule")]
    public class DnnScheduleInfo : ActiveTableBase<DnnScheduleInfo>
    {
        /// <summary>
        /// The identifier of the schedule
        /// </summary>
        [PrimaryKey(true)]
        public int ScheduleId { get; set; }
        
        /// <summary>
        /// The display name of the scheduled job
        /// </summary>
        [Field]
        public string FriendlyName { get; set; }

        /// <summary>
        /// The full type name of the job to be executed
        /// </summary>
        [Field]
        public string TypeFullName { get; set; }

        /// <summary>
        /// The interval between runs
        /// </summary>
        [Field]
        public int TimeLapse { get; set; }

        /// <summary>
        /// The time measure that belongs to the schedule time unit (usually seconds, minutes, hours, days)
        /// </summary>
        [Field]
        public string TimeLapseMeasurement { get; set; }

        /// <summary>
        /// The event the schedule is attached to
        /// </summary>
        [Field]
        public string AttachToEvent { get; set; }

        /// <summary>
        /// If the Schedule is enabled (apart of sceduling) or disabled
        /// </summary>
        [Field]
        public bool Enabled { get; set; }

        /// <summary>
        /// Comma delimited object dependencies
        /// </summary>
        [Field]
        public string ObjectDependencies { get; set; }
    }
}
