using System;
using Microsoft.Dism;

namespace utilities
{
    public class DismUtils : Singleton<DismUtils>
    {
        /// <summary>
        /// The product version (major.minor.build.spbuild) of the first image of a WIM file; empty when it can not be read.
        /// </summary>
        public string GetWimVersion(string wimFile)
        {
            try
            {
                // Initialize and Shutdown are paired on every call. The finally block runs
                // Shutdown even on the early return.
                DismApi.Initialize(DismLogLevel.LogErrors);
                try
                {
                    DismImageInfoCollection images = DismApi.GetImageInfo(wimFile);
                    // Only the first image is read, even when the WIM file holds several.
                    if (images.Count == 0 || images[0].ProductVersion == null)
                    {
                        LogWrapper.Logger.Error("GetWimVersion() found no image version in " + wimFile);
                        return string.Empty;
                    }
                    return images[0].ProductVersion.ToString();
                }
                finally
                {
                    DismApi.Shutdown();
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("GetWimVersion() failed " + ex);
            }
            return string.Empty;
        }
    }
}
