using System;
using System.Text;

namespace utilities
{
    public static class Base64Utils
    {
        /// <summary>
        /// Decodes base64 text into the UTF-8 string it carries; empty when the text is not base64.
        /// </summary>
        public static string DecodeBase64Data(string encodedData)
        {
            try
            {
                // Null or malformed base64 throws and yields an empty string. Invalid UTF-8 bytes
                // do not throw; they decode to replacement characters.
                return Encoding.UTF8.GetString(Convert.FromBase64String(encodedData));
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("DecodeBase64Data failed: " + ex.Message);
                return string.Empty;
            }
        }
    }
}
