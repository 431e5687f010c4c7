/*
 * Renders text as QR code bitmaps with the ZXing BarcodeWriter, either returning the image or
 * saving it as a BMP file. Each shorter overload fills the missing settings from the static
 * defaults and forwards to the full overload, and the file overloads call the full image overload.
 * The defaults are static fields exposed through instance properties, so setting a property on any
 * instance changes the defaults for every later call. Failures are logged and reported as null or
 * false instead of thrown.
 */
using System;
using System.Drawing;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.IO;
using ZXing.QrCode.Internal;

namespace utilities
{
    /// <summary>
    /// Keeps no per-instance state, and an instance serves only to change the shared defaults.
    /// </summary>
    public class QRCodeHelper
    {
		/// <summary>
		/// Matches the four QR error correction levels, from L with the least redundancy to H with
		/// the most. A higher level tolerates more damage but needs a denser code for the same
		/// text.
		/// </summary>
		public enum QRErrorCorrectionLevel
		{
			L,
			M,
			Q,
			H
		}

		/// <summary>
		/// The default character set handed to ZXing for encoding the text.
		/// </summary>
		private static string characterSet = "UTF-8";
		public string CharacterSet
		{
			get { return characterSet; }
			set { characterSet = value; }
		}

		/// <summary>
		/// The default of true tells ZXing not to add an ECI segment naming the character set.
		/// </summary>
		private static bool disableECI = true;
		public bool DisableECI
		{
			get { return disableECI; }
			set { disableECI = value; }
		}

		/// <summary>
		/// The default is H, the most damage-tolerant level.
		/// </summary>
		private static QRErrorCorrectionLevel errorCorrectionLevel = QRErrorCorrectionLevel.H;

		public QRErrorCorrectionLevel ErrorCorrectionLevel
		{
			get { return errorCorrectionLevel; }
			set { errorCorrectionLevel = value; }
		}
		/// <summary>
		/// 生成二维码，返回Bitmap图片
		/// </summary>
		/// <param name="text">文本内容</param>
		/// <param name="width">图片宽度</param>
		/// <param name="height">图片高度</param>
		/// <returns>Image</returns>
		public static Bitmap GenerateQRCodeToImage(string text, int width, int height)
		{
			// Uses a margin of 0, while the file overloads default to 1.
			return GenerateQRCodeToImage(text, width, height, 0, characterSet, disableECI, errorCorrectionLevel);
		}
		/// <summary>
		/// 生成二维码，返回Bitmap图片
		/// </summary>
		/// <param name="text">文本内容</param>
		/// <param name="width">图片宽度</param>
		/// <param name="height">图片高度</param>
		/// <param name="margin">二维码周围的空白</param>
		/// <returns>Image</returns>
		public static Bitmap GenerateQRCodeToImage(string text, int width, int height, int margin)
		{
			return GenerateQRCodeToImage(text, width, height, margin, characterSet, disableECI, errorCorrectionLevel);
		}
		/// <summary>
		/// 生成二维码，返回Bitmap图片
		/// </summary>
		/// <param name="text">文本内容</param>
		/// <param name="width">图片宽度</param>
		/// <param name="height">图片高度</param>
		/// <param name="margin">二维码周围的空白</param>
		/// <param name="characterSet">编码设置，如UTF-8</param>
		/// <param name="disableECI">设置编码格式</param>
		/// <param name="errorLevel">容错等级</param>
		/// <returns>Image</returns>
		public static Bitmap GenerateQRCodeToImage(string text, int width, int height, int margin, string characterSet, bool disableECI, QRErrorCorrectionLevel errorLevel)
		{
			try
			{
				// Null or empty text throws here, and the catch below turns that into a logged
				// null result.
				if (string.IsNullOrEmpty(text))
				{
					throw new Exception("input text can't be empty");
				}

				var barcodeWriter = new BarcodeWriter();
				barcodeWriter.Format = BarcodeFormat.QR_CODE;
				QrCodeEncodingOptions options = new QrCodeEncodingOptions();
				options.DisableECI = disableECI;
				options.CharacterSet = characterSet;
				// Width, height and margin are passed to ZXing without any checks here.
				options.Width = width;
				options.Height = height;
				options.Margin = margin;
				// Starts at H because H has no case in the switch below and must keep this value.
				ZXing.QrCode.Internal.ErrorCorrectionLevel level = ZXing.QrCode.Internal.ErrorCorrectionLevel.H;
				switch (errorLevel)
				{
					case QRErrorCorrectionLevel.L:
						level = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
						break;
					case QRErrorCorrectionLevel.M:
						level = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
						break;
					case QRErrorCorrectionLevel.Q:
						level = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q;
						break;
				}
				options.ErrorCorrection = level;
				barcodeWriter.Options = options;
				// Encodes the text and renders it to a new Bitmap, which the caller owns and must
				// dispose.
				return barcodeWriter.Write(text);
			}
			catch (Exception ex)
			{
				// Returns null so that callers, including the file overloads, can detect a
				// failure.
				LogWrapper.Logger.Error("Generate QRCode to Image Error: " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// 生成二维码，保存为Bitmap文件
		/// </summary>
		/// <param name="text">文本内容</param>
		/// <param name="width">图片宽度</param>
		/// <param name="height">图片高度</param>
		/// <param name="fileName">保存文件路径</param>
		/// <returns>是否成功</returns>
		public static bool GenerateQRCodeToFile(string text, int width, int height, string fileName)
		{
			// Uses a margin of 1, unlike the image overloads that use 0.
			return GenerateQRCodeToFile(text, width, height, 1, characterSet, disableECI, errorCorrectionLevel, fileName);
		}

		/// <summary>
		/// 生成二维码，保存为Bitmap文件
		/// </summary>
		/// <param name="text">文本内容</param>
		/// <param name="width">图片宽度</param>
		/// <param name="height">图片高度</param>
		/// <param name="margin">二维码周围的空白</param>
		/// <param name="fileName">保存文件路径</param>
		/// <returns>是否成功</returns>
		public static bool GenerateQRCodeToFile(string text, int width, int height, int margin, string fileName)
		{
			return GenerateQRCodeToFile(text, width, height, margin, characterSet, disableECI, errorCorrectionLevel, fileName);
		}

		/// <summary>
		/// 生成二维码，保存为Bitmap文件
		/// </summary>
		/// <param name="text">文本内容</param>
		/// <param name="width">图片宽度</param>
		/// <param name="height">图片高度</param>
		/// <param name="margin">二维码周围的空白</param>
		/// <param name="characterSet">编码设置，如UTF-8</param>
		/// <param name="disableECI">设置编码格式</param>
		/// <param name="errorLevel">容错等级</param>
		/// <param name="fileName">保存文件路径</param>
		/// <returns>是否成功</returns>
		public static bool GenerateQRCodeToFile(string text, int width, int height, int margin, string characterSet, bool disableECI, QRErrorCorrectionLevel errorLevel, string fileName)
		{
			try
			{
				// Creates the target folder first when fileName has a directory part, while a bare
				// file name is saved relative to the current directory.
				if (!string.IsNullOrEmpty(Path.GetDirectoryName(fileName)) && !Directory.Exists(Path.GetDirectoryName(fileName)))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(fileName));
				}
				using Image image = GenerateQRCodeToImage(text, width, height, margin, characterSet, disableECI, errorLevel);
				// A null image means generation failed and was already logged.
				if (image == null)
				{
					return false;
				}
				// Always written in BMP format whatever the file extension, and the using
				// declaration disposes the bitmap after the save.
				image.Save(fileName, ImageFormat.Bmp);
				return true;
			}
			catch (Exception ex)
			{
				// Covers folder creation and save errors, such as an invalid path or denied
				// access.
				LogWrapper.Logger.Error("Generate QRCode to Image File Error: " + ex.Message);
				return false;
			}
		}

	}
}
