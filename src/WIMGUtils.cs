/*
 * Applies one image from a WIM file, or from a split set, to a target directory through the
 * managed WIMGAPI wrapper, and reports success as a bool instead of throwing. A scratch directory
 * with a random name is created at the root of the target's drive and set as the WIMGAPI temporary
 * path. The outer finally deletes it whatever the outcome. The message callback is registered only
 * around the load-and-apply step and unregistered afterwards.
 */
using Microsoft.Wim;
using System;
using System.IO;

namespace utilities
{
    public static class WimgUtils
    {
        /// <summary>
        /// imgIndex is the 1-based image number inside the file. The method returns true only when
        /// WimgApi.ApplyImage completes; every other path returns false.
        /// </summary>
        public static bool ApplyImage(string imgPath, string targetPath, WimMessageCallback callback, int imgIndex = 1)
        {
            if (string.IsNullOrWhiteSpace(imgPath) || string.IsNullOrWhiteSpace(targetPath))
            {
                LogWrapper.Logger.Error("Image path and target path can not be null.");
                return false;
            }

            // For example, targetPath "D:\Apply" gives "D:\" plus a random name, so the scratch
            // directory sits on the target's volume.
            string directoryName = Path.Combine(Path.GetPathRoot(targetPath), Path.GetRandomFileName());

            try
            {
                using (WimHandle wimHandle = WimgApi.CreateFile(imgPath, WimFileAccess.Read, WimCreationDisposition.OpenExisting, WimCreateFileOptions.Verify, WimCompressionType.None))
                {
                    if (!Directory.Exists(directoryName))
                        Directory.CreateDirectory(directoryName);
                    WimgApi.SetTemporaryPath(wimHandle, directoryName);

                    Microsoft.Wim.WimInfo attributes = WimgApi.GetAttributes(wimHandle);
                    // For a split image, parts 2 to N are added as references before LoadImage.
                    // For example, "install.swm" with 3 parts adds "install2.swm" and
                    // "install3.swm" from the same folder.
                    if (attributes.TotalParts > 1)
                    {
                        var parentPath = Directory.GetParent(imgPath).ToString();
                        var fileExt = Path.GetExtension(imgPath);
                        var fileName = Path.GetFileNameWithoutExtension(imgPath);

                        var totalparts = attributes.TotalParts;
                        LogWrapper.Logger.Debug($"ApplyImage, total parts of swm file:{totalparts}");

                        for (int rpIndex = 2; rpIndex <= totalparts; rpIndex++)
                        {
                            var rpFilePath = Path.Combine(parentPath, fileName + rpIndex.ToString() + fileExt);
                            LogWrapper.Logger.Debug("ApplyImage, SetReferenceFile:" + rpFilePath);
                            WimgApi.SetReferenceFile(wimHandle, rpFilePath, WimSetReferenceMode.Append, WimSetReferenceOptions.None);
                        }
                    }
                    // The finally below unregisters the same callback, so it does not stay
                    // registered for later WIMGAPI operations.
                    if (callback != null)
                        WimgApi.RegisterMessageCallback(callback);

                    try
                    {
                        using (WimHandle winimage = WimgApi.LoadImage(wimHandle, imgIndex))
                        {
                            WimgApi.ApplyImage(winimage, targetPath, WimApplyImageOptions.None);
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An apply failure is logged and falls through to the final return false.
                        LogWrapper.Logger.Error("Exception on apply image :" + ex.Message + "\r\n" + ex.StackTrace);
                    }
                    finally
                    {
                        if (callback != null)
                            WimgApi.UnregisterMessageCallback(callback);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Exception on initializing apply image :" + ex.Message + "\r\n" + ex.StackTrace);
            }
            finally
            {
                if (Directory.Exists(directoryName))
                    Directory.Delete(directoryName, true);
            }
            return false;
        }
    }

}
