namespace ElveZa.Abstractions
{
    /// <summary>
    /// A licence of a product, as licensing version 3 stores it.
    /// </summary>
    public class LicenseInfo
    {
    }

    /// <summary>
    /// What licensing version 3 found a licence to be.
    /// </summary>
    public class LicenseStatus
    {
    }
}
