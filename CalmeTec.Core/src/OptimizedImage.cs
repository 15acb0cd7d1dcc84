/*
 * Holds one image's original file, its optional source URL and its type, taken from the extension.
 * ImageOptimizer fills in the optimized file, the tool used and the log text.
 */
using System;
using System.IO;

namespace CalmeTec.Core
{
	public class OptimizedImage
	{
		public static string PNGCRUSH_FOLDER = "pngcrush";
		public static string JPEGTRAN_FOLDER = "jpegtran";
		public static string OPTIPNG_FOLDER = "optipng";

		public OptimizedImage(string path, string imageUrl = null)
		{
			Original = new FileInfo(path);
			ImageUrl = imageUrl;
			ImageType = GetImageType(path);
		}
		/// <summary>
		/// Upper-cases the extension and tests its ending. For example, "photo.Jpeg" gives ".JPEG",
		/// which is JPG. A path with no extension gives an empty string, which is Unknown.
		/// </summary>
		public static ImageType GetImageType(string path)
		{
			var fileExt = Path.GetExtension(path).ToUpperInvariant();
			if (fileExt.EndsWith("JPG") || fileExt.EndsWith("JPEG"))
			{
				return ImageType.JPG;
			}
			else if (fileExt.EndsWith("PNG"))
			{
				return ImageType.PNG;
			}
			else if (fileExt.EndsWith("GIF"))
			{
				return ImageType.GIF;
			}
			return ImageType.Unknown;
		}
		public string ImageUrl { get; set; }
		public FileInfo Original { get; set; }
		public FileInfo Optimized { get; set; }
		public ImageType ImageType { get; set; }
		public string ProcessedWith { get; set; }
		public string Log { get; set; }
	}

}
