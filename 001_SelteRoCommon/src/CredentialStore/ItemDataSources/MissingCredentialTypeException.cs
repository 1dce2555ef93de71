/*
 * Exception raised when a connector type name is not found, with that name appended to its
 * message.
 */
using System;

namespace SelteRo.Common.CredentialStore.ItemDataSources
{
    public class MissingCredentialTypeException : Exception
    {
        public MissingCredentialTypeException(string typeName)
            : base("The provided credential type was not found in the database: " + typeName)
        {
        }
    }
}
