using System;
using System.Linq;
using System.Text;

namespace utilities
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    public static class HashUtility
    {
        #region variable saltLengthLimit

        /// <summary>
        /// Salt minimum length allowed for security reasons
        /// </summary>
        private const int saltMinLength = 10;

        /// <summary>
        /// Salt maximum length allowed for security reasons
        /// </summary>
        private const int saltMaxLength = 20;

        #endregion variable saltLengthLimit

        #region variable hashSizeValue

        /// <summary>
        /// Size of hash after SHA256 computation
        /// </summary>
        private const int SHA256Length = 32;

        #endregion variable hashSizeValue

        #region SaltHashMethods

        /// <summary>
        /// Returns byte[] = SHA256HashOfRawData || SaltData
        /// </summary>
        /// <param name="rawData">Byte array to be hashed</param>
        /// <param name="saltData">Salt to be attached to the hashed data</param>
        /// <returns>Byte array containing or HashedData || Salt </returns>
        public static byte[] ComputeHashWithSalt(byte[] rawData, byte[] saltData = null)
        {
            LogWrapper.Logger.Info("Enter ComputeHashWithSalt");

            if (rawData != null)
            {
                try
                {
                    int saltLength;
                    byte[] saltBytes = null;

                    //Generate random number of bytes and fill salt array
                    if (saltData == null)
                    {
                        Random r = new Random();

                        saltLength = r.Next(saltMinLength, saltMaxLength);
                        LogWrapper.Logger.Info("set the length of salt byte array as " + saltLength);

                        saltBytes = new byte[saltLength];

                        RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider();
                        provider.GetNonZeroBytes(saltBytes);
                        provider.Dispose();
                    }
                    else
                    {
                        saltBytes = saltData;
                        saltLength = saltBytes.Length;
                    }

                    //Array to hold raw data + salt
                    byte[] hashedData = new byte[rawData.Length + saltLength];

                    //Copy raw data
                    Array.Copy(rawData, hashedData, rawData.Length);

                    //Copy salt
                    Array.Copy(saltBytes, 0, hashedData, rawData.Length, saltLength);

                    //Hash raw + salt data using SHA256
                    SHA256Managed sha256 = new SHA256Managed();
                    byte[] hash = sha256.ComputeHash(hashedData);
                    sha256.Dispose();

                    //Array to hold [SHA256 Hash]+[Salt] that will be returned to the user
                    byte[] result = new byte[hash.Length + saltLength];

                    //Add sha256 bytes(32 bytes) length to the final array
                    Array.Copy(hash, result, hash.Length);

                    //Attach salt at the end
                    Array.Copy(saltBytes, 0, result, hash.Length, saltLength);

                    LogWrapper.Logger.Info("Leave ComputeHashWithSalt with ");

                    //Return for storage
                    return result;
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Fatal("ComputeHashWithSalt failed with exception " + ex.ToString());
                }
            }

            LogWrapper.Logger.Info("Leave ComputeHashWithSalt with null");
            return null;
        }

        /// <summary>
        /// Verify if Hash (hashWithSalt -> SHA256 hash of random number + salt) 
        /// matches testWithSalt -> SHA256 hash of random number + same salt 
        /// </summary>
        /// <param name="hashWithSalt">Byte array with Hashed Data and the random salt</param>
        /// <param name="testData">Array containing raw data used as inital parameter to compute hash</param>
        public static bool VerifyHashWithSalt(byte[] hashWithSalt, byte[] testData)
        {
            LogWrapper.Logger.Info("Enter VerifyHashWithSalt");

            if (hashWithSalt != null && testData != null)
            {
                try
                {
                    //Extract salt
                    byte[] oldSalt = new byte[hashWithSalt.Length - SHA256Length];
                    Array.Copy(hashWithSalt, SHA256Length, oldSalt, 0, hashWithSalt.Length - SHA256Length);
                    var testWithSalt = ComputeHashWithSalt(testData, oldSalt);
                    if (hashWithSalt.SequenceEqual(testWithSalt))
                    {
                        LogWrapper.Logger.Info("Leave VerifyHashWithSalt by returning  true");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Fatal("VerifyHashWithSalt failed with exception " + ex.ToString());
                }
            }

            LogWrapper.Logger.Info("Leave VerifyHashWithSalt by returning false");
            return false;
        }

        #endregion SaltHashMethods
        #region StringHashMethods

        /// <summary>
        /// Returns hash string from an input string.
        /// </summary>
        /// <param name="input">String to be hashed</param>
        /// <returns>Hash hexstring</returns>
        /// <example>
        /// Method call to get md5 hash.
        /// </example>
        /// <code>
        /// var result = HashUtility.GetMd5Hash("test");
        /// </code>
        public static string GetMd5Hash(string input, MD5 md5Hash = null)
        {
            if (md5Hash == null)
            {
                using (MD5 md5 = MD5.Create())
                {
                    return GetMd5Hash(input, md5);
                }
            }

            if (string.IsNullOrEmpty(input))
            {
                throw new ArgumentNullException("Input string is null or empty!");
            }
            // Convert the input string to a byte array and compute the hash.
            var data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            var sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }
        /// <summary>
        /// Verify a hash against a string. This will compare the hash of the inputed string with the MD5 hash.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="hash"></param>
        /// <returns></returns>
        /// <example>
        /// Method call to verify md5 hash.
        /// </example>
        /// <code>
        /// var result = HashUtility.VerifyMd5Hash("test", "098f6bcd4621d373cade4e832627b4f6");
        /// </code>
        public static bool VerifyMd5Hash(string input, string hash, MD5 md5Hash = null)
        {
            if (md5Hash == null)
            {
                using (MD5 md5 = MD5.Create())
                {
                    return VerifyMd5Hash(input, hash, md5);
                }
            }

            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(hash))
            {
                throw new ArgumentNullException("Input or hash string is null or empty!");
            }
            // Hash the input.
            var hashOfInput = GetMd5Hash(input, md5Hash);

            // Create a StringComparer an compare the hashes.
            var comparer = StringComparer.OrdinalIgnoreCase;

            if (0 == comparer.Compare(hashOfInput, hash))
            {
                return true;
            }
            return false;
        }
        #endregion StringHashMethods
    }
}
