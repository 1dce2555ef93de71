/*
 * Names two kinds of change: Update and Delete.
 */
namespace SelteRo.Common.CredentialStore
{
    public enum eChangeType
    {
        Update,
        Delete
    }
}
