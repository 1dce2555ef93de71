/*
 * A closed set of named stages (None, SerializeCSV, SerializeExcel) held as static instances that
 * convert implicitly to their stage string; the private constructor allows no other values.
 */
namespace SelteRo.Common.Actions.Enums
{
    public class SpecialContext
    {
        public const string TokenNamespace = "SpecialContext:";

        private string _stage;

        private SpecialContext(string stage)
        {
            this._stage = stage;
        }

        /// <summary>
        /// Lets an instance be passed wherever a string is expected, for example yielding
        /// "SerializeCSV".
        /// </summary>
        public static implicit operator string(SpecialContext s)
        {
            return s._stage;
        }

        public static readonly SpecialContext None = new SpecialContext("None");
        public static readonly SpecialContext SerializeCSV = new SpecialContext("SerializeCSV");
        public static readonly SpecialContext SerializeExcel = new SpecialContext("SerializeExcel");

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // The type check above guarantees the cast succeeds; stage names are compared ignoring
            // case.
            return (obj as SpecialContext)._stage.Equals(this._stage, System.StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return this._stage.GetHashCode();
        }
    }
}
