/*
 * Enumerates reserved explorer page kinds with Unknown as the last value, alongside constant URL
 * fragment strings.
 */
namespace SoltaDor
{
    public enum SOSExplorerReservedURL
    {
        MSLogin,
        MSRecoveryKey,
        MSSysAuth,
        Unknown
    }

    public struct ReservedPageURLs
    {
        public const string MICROSOFT_ACCOUNT_LOGIN_URL = "login.srf";
        public const string RECOVERY_KEY_PARAMETER = "Frecoverykey";
        public const string RECOVERY_KEY_COPY = "devices/recoverykey";
    }
}
