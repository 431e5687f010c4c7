using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using utilities;
using Xunit;
using ZXing;

namespace Utilities.Tests
{
    public class HashAndQrTests
    {
        private const string Url = "https://qr.example/epsa?ValCode=7F3A&ErrCode=2000-0142";

        /// <summary>
        /// Reads the code back with ZXing, so the tests check what was actually rendered.
        /// </summary>
        private static Result Decode(Bitmap image) =>
            new BarcodeReader { Options = { PossibleFormats = new[] { BarcodeFormat.QR_CODE }, TryHarder = true } }.Decode(image);

        [Fact]
        public void QRCode_AsImageAndAsFile_ReadsBackTheText()
        {
            string dir = Path.Combine(Path.GetTempPath(), "qr-" + Guid.NewGuid().ToString("N"));
            // The "sub" folder does not exist beforehand, so a true result also shows that missing
            // folders are created.
            string file = Path.Combine(dir, "sub", "qr.bmp");
            try
            {
                using (Bitmap image = QRCodeHelper.GenerateQRCodeToImage(Url, 240, 240))
                {
                    Assert.Equal(Url, Decode(image).Text);
                }

                Assert.True(QRCodeHelper.GenerateQRCodeToFile(Url, 240, 240, file));
                using (var saved = new Bitmap(file))
                {
                    Assert.Equal(Url, Decode(saved).Text);
                }
                // "BM" is the bitmap file signature, so the file is written as a BMP.
                Assert.Equal("BM", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 2));
            }
            finally
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        [Theory]
        [InlineData(QRCodeHelper.QRErrorCorrectionLevel.L, "L")]
        [InlineData(QRCodeHelper.QRErrorCorrectionLevel.M, "M")]
        [InlineData(QRCodeHelper.QRErrorCorrectionLevel.Q, "Q")]
        [InlineData(QRCodeHelper.QRErrorCorrectionLevel.H, "H")]
        public void QRCode_UsesTheRequestedErrorCorrectionLevel(QRCodeHelper.QRErrorCorrectionLevel level, string expected)
        {
            // The level is the last positional argument; the ones before it are passed as they
            // stand.
            using (Bitmap image = QRCodeHelper.GenerateQRCodeToImage(Url, 240, 240, 2, "UTF-8", true, level))
            {
                // ZXing reports the decoded level by its letter, which must match the requested
                // level.
                Assert.Equal(expected, Decode(image).ResultMetadata[ResultMetadataType.ERROR_CORRECTION_LEVEL]);
            }
        }

        [Fact]
        public void QRCode_OfEmptyText_GivesNoImageAndNoFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "qr-" + Guid.NewGuid().ToString("N") + ".bmp");

            Assert.Null(QRCodeHelper.GenerateQRCodeToImage(string.Empty, 100, 100));
            // Null text also gives false, and no file may be left behind.
            Assert.False(QRCodeHelper.GenerateQRCodeToFile(null, 100, 100, file));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void SaltedHash_IsSha256OfDataAndSaltFollowedByTheSalt_AndChecksOut()
        {
            byte[] data = Encoding.UTF8.GetBytes("service-tag-ABC123");
            byte[] salt = Enumerable.Range(1, 12).Select(i => (byte)i).ToArray();

            // The result is SHA-256(data + salt) followed by the salt, so a 12-byte salt gives 32
            // + 12 = 44 bytes.
            byte[] hash = HashUtility.ComputeHashWithSalt(data, salt);

            using (SHA256 sha = SHA256.Create())
            {
                Assert.Equal(sha.ComputeHash(data.Concat(salt).ToArray()).Concat(salt), hash);
            }
            // Verification takes the salt from the bytes after the first 32, so no salt needs to
            // be passed.
            Assert.True(HashUtility.VerifyHashWithSalt(hash, data));
            Assert.False(HashUtility.VerifyHashWithSalt(hash, Encoding.UTF8.GetBytes("service-tag-ABC124")));
        }

        [Fact]
        public void SaltedHash_WithoutSalt_TakesARandomSaltOf10To19Bytes()
        {
            byte[] data = { 1, 2, 3 };

            byte[] first = HashUtility.ComputeHashWithSalt(data);
            byte[] second = HashUtility.ComputeHashWithSalt(data);

            // 32 hash bytes plus a 10 to 19 byte salt gives 42 to 51 bytes in all.
            Assert.InRange(first.Length - 32, 10, 19);
            // Random salts make the two results differ. The second still verifies because its salt
            // travels with it.
            Assert.NotEqual(first, second);
            Assert.True(HashUtility.VerifyHashWithSalt(second, data));
        }

        [Fact]
        public void SaltedHash_RejectsMissingOrShortInput()
        {
            Assert.Null(HashUtility.ComputeHashWithSalt(null));
            Assert.False(HashUtility.VerifyHashWithSalt(null, new byte[] { 1 }));
            // 16 bytes is shorter than the hash alone, so the check must return false rather than
            // throw.
            Assert.False(HashUtility.VerifyHashWithSalt(new byte[16], new byte[] { 1 }));
        }

        [Fact]
        public void Md5Hash_IsLowercaseHex_AndItsCheckIgnoresCase()
        {
            Assert.Equal("098f6bcd4621d373cade4e832627b4f6", HashUtility.GetMd5Hash("test"));
            Assert.True(HashUtility.VerifyMd5Hash("test", "098F6BCD4621D373CADE4E832627B4F6"));
            Assert.False(HashUtility.VerifyMd5Hash("tests", "098f6bcd4621d373cade4e832627b4f6"));
            // Empty input and a null expected hash both throw ArgumentNullException, not return a
            // value.
            Assert.Throws<ArgumentNullException>(() => HashUtility.GetMd5Hash(""));
            Assert.Throws<ArgumentNullException>(() => HashUtility.VerifyMd5Hash("test", null));
        }
    }
}
