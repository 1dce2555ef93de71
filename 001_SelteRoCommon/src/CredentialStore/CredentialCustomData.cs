namespace SelteRo.Common.CredentialStore
{
    /// <summary>
    /// Implements a Credential custom data entry
    /// </summary>
    public class CredentialCustomData
    {
        /// <summary>
        /// Returns the name of the credential custom data entry
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Returns the value of the credential custom data entry.
        /// </summary>
        public string value { get; set; }
    }
}
