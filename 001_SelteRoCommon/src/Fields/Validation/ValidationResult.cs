namespace SelteRo.Common.Fields.Validation
{
    /// <summary>
    /// The outcome of a validator's check of a field.
    /// </summary>
    public class ValidationResult
    {
    }
}
