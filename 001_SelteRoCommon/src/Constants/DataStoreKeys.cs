 

/*
 * Constant string keys, kept in one place so that code storing and reading the same value uses an
 * identical key.
 */
namespace SelteRo.Common.Constants {
    public static class DataStoreKeys    {
        public const string UserRegistrationAction_RegisterWithEmail = "UserRegistrationAction_RegisterWithEmail";

        public const string UserActions_RegRandomPassKey = "regrandompass";
        public const string EntityItemKey = "7ef9891a-c5b2-4d09-9e31-0075f42d49cb_";
    }
}
