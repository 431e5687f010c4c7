using System;
using System.Linq;

namespace DorviNor
{
    /// <summary>
    /// Account constants.
    /// </summary>
    public static class AccountConstants
    {
        /// <summary>
        /// The local domain name.
        /// </summary>
        private const string LocalDomainNameByHook = ".";

        /// <summary>
        /// The local account domain name.
        /// </summary>
        public const string LocalAccountDomainName = ".";

        /// <summary>
        /// The microsoft domain name.
        /// </summary>
        public const string MSDNAccountDomainName = "MicrosoftAccount";
        /// <summary>
        /// The invalid sessionID
        /// </summary>
        public const int InvalidSessionID = -1;

        #region ValueMethod

        /// <summary>
        /// Determines whether the specified machine name and domain name is local domain.
        /// </summary>
        /// <param name="machineName">The machine name.</param>
        /// <param name="domainName">The domain name.</param>
        /// <returns><c>true</c> if the specified machine name is local domain ; otherwise, <c>false</c>.</returns>
        public static bool IsLocalDomain(string machineName, string domainName)
        {
            // Returns false for a null, empty or whitespace machine name, whatever the domain. "."
            // must match exactly. The machine name matches ignoring case, so "PC01" and "pc01"
            // both count as local. A null domain gives false.
            return !string.IsNullOrWhiteSpace(machineName)
                ? AccountConstants.LocalDomainNameByHook.Equals(domainName)
                  || machineName.Equals(domainName, StringComparison.InvariantCultureIgnoreCase)
                : false;
        }

        /// <summary>
        /// Determines whether the specified user name with domain is user name with domain.
        /// </summary>
        /// <param name="userNameWithDomain">The user name with domain.</param>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="domainName">Name of the domain.</param>
        /// <param name="userName">Name of the user.</param>
        /// <returns><c>true</c> if [is user name with domain] [the specified user name with domain]; otherwise, <c>false</c>.</returns>
        public static bool GetUnifiedUserName(string userNameWithDomain, string machineName, out string domainName, out string userName)
        {
            // Both outputs stay null whenever the method returns false. A null userNameWithDomain
            // throws from Count instead of returning false.
            domainName = userName = null;

            // userName with domain pattern: DomainName\\UserName
            int count = userNameWithDomain.Count(s => '\\'.Equals(s));

            // should have and only have ONE '\\'
            // like "Domain\\User"
            if (1 != count)
            {
                // Rejects zero or several backslashes. "User" and "A\B\C" both give false.
                return false;
            }

            // With exactly one backslash the split always has two parts, though either may be
            // empty. "\User" gives an empty domain.
            string[] splitInfo = userNameWithDomain.Split('\\');

            // split DomainName and UserName
            domainName = splitInfo[0];

            // Only the exact "." is swapped for machineName, which is not checked here and may be
            // null.
            if (AccountConstants.LocalDomainNameByHook.Equals(domainName))
            {
                domainName = machineName;
            }

            userName = splitInfo[1];

            return true;
        }
        #endregion
    }
}
