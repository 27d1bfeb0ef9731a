namespace Lorvator.Shared
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;

	public static class Data
	{
		public static string ConvertImageToBase64String(Image image, ImageFormat format)
		{
			using (MemoryStream stream = new MemoryStream()) {
				image.Save(stream, format);
				return Convert.ToBase64String(stream.ToArray());
			}
		}

		public static Image ConvertBase64ToImage(string base64String)
		{
			// The stream stays open, as an image needs it for its lifetime
			return Image.FromStream(new MemoryStream(Convert.FromBase64String(base64String)));
		}
	}
}
