/*
 * Makes a smaller copy of each image by running external command-line tools from the "external"
 * folder next to the application, and keeps the result only when it beats the original.
 * OptimizeImage mirrors the image's folder under BaseFolder and picks a method by image type. Each
 * method writes tool outputs there with a tool-name prefix and appends the command line and tool
 * output to image.Log. It then sets Optimized and ProcessedWith. StartProcess runs each tool and
 * returns its combined standard and error text. Tool arguments come from the SettingsUtil.Current
 * format strings, where {0} is the input path and {1} is the output path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CalmeTec.Core
{
	public class ImageOptimizer
	{
		/// <summary>
		/// Root of the source tree, used as the prefix that OptimizeImage swaps for BaseFolder.
		/// </summary>
		private DirectoryInfo _basePath;
		public string BaseFolder { get; set; }
		static string BaseToolFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "external");

		/// <summary>
		/// When savePath is null, a fresh folder under the temp path is used. An existing folder at
		/// savePath is deleted with all its contents before it is recreated empty, so anything left
		/// from an earlier run is lost.
		/// </summary>
		public ImageOptimizer(DirectoryInfo basePath, string savePath = null)
		{
			_basePath = basePath;
			if (savePath == null)
			{
				savePath = Path.Combine(Path.GetTempPath(), "CalmeTec_" + Guid.NewGuid());
			}
			BaseFolder = savePath;
			if (Directory.Exists(BaseFolder))
			{
				Directory.Delete(BaseFolder, true);
			}
			Directory.CreateDirectory(BaseFolder);
		}

		/// <summary>
		/// Creates the parents first, walking up until it reaches an existing folder or the root,
		/// and then creates this one. Refresh is needed because DirectoryInfo caches Exists.
		/// </summary>
		public static void CreateDirectoryRecursive(DirectoryInfo dirInfo)
		{
			if (dirInfo.Parent != null && !dirInfo.Exists)
			{
				CreateDirectoryRecursive(dirInfo.Parent);
			}
			if (!dirInfo.Exists)
			{
				dirInfo.Create();
				dirInfo.Refresh();
			}
		}

		public void OptimizeImage(OptimizedImage image)
		{
			// Mirrors the source layout by string-replacing the base path. For example, with base
			// C:\img and original C:\img\a\b.png, the output folder becomes BaseFolder\a.
			var optimizedDir = new DirectoryInfo(image.Original.DirectoryName.Replace(_basePath.FullName, BaseFolder));
			CreateDirectoryRecursive(optimizedDir);
			var fileName = Path.Combine(optimizedDir.FullName, image.Original.Name);
			image.Optimized = new FileInfo(fileName);
			if (image.ImageType == ImageType.PNG)
			{
				OptimizePNG(image, optimizedDir);
			}
			else if (image.ImageType == ImageType.JPG)
			{
				OptimizeJPG(image, optimizedDir);
			}
			else if (image.ImageType == ImageType.GIF)
			{
				OptimizeGIF(image, optimizedDir);
			}
			else
			{
				// Unknown types are passed through unchanged, with no tool run.
				image.Optimized = image.Original;
				image.ProcessedWith = "none";
			}
		}

		private void OptimizeGIF(OptimizedImage image, DirectoryInfo dirInfo)
		{
			// gifsicle gets its own copy of the original, so a parameter string that names only
			// {1}, as the default does, works on that copy in place.
			var gifsicleFile = image.Original.CopyTo(Path.Combine(dirInfo.FullName, "gifsicle_" + image.Original.Name));
			string output = "";
			image.Log += string.Format("Running gifsicle: {0} {1}\n\n", Path.Combine(BaseToolFolder, "gifsicle.exe"),
				string.Format(SettingsUtil.Current.GifsicleParameters, image.Original.FullName, gifsicleFile.FullName));
			StartProcess(Path.Combine(BaseToolFolder, "gifsicle.exe"), string.Format(SettingsUtil.Current.GifsicleParameters, image.Original.FullName, gifsicleFile.FullName), out output);
			// FileInfo caches Exists and Length, so it must be refreshed after the external tool
			// has written the file, or the size comparison below would see stale values.
			gifsicleFile.Refresh();
			image.Log += "gifsicle output:\n" + new string('-', 15) + "\n" + output;
			if (gifsicleFile.Exists && image.Original.Length > gifsicleFile.Length)
			{
				image.Optimized = gifsicleFile;
				image.ProcessedWith = "gifsicle";
			}
			else
			{
				image.Optimized = image.Original;
				image.ProcessedWith = "none";
			}
		}

		private void OptimizeJPG(OptimizedImage image, DirectoryInfo dirInfo)
		{
			var jpegFile = new FileInfo(Path.Combine(dirInfo.FullName, "jpegtran_" + image.Original.Name));
			string output = "";
			if (SettingsUtil.Current.JpegTranEnable)
			{
				image.Log += string.Format("Running jpegtran: {0} {1}\n\n", Path.Combine(BaseToolFolder, "jpegtran.exe"),
					string.Format(SettingsUtil.Current.JpegTranParameters, image.Original.FullName, jpegFile.FullName));
				StartProcess(Path.Combine(BaseToolFolder, "jpegtran.exe"), string.Format(SettingsUtil.Current.JpegTranParameters, image.Original.FullName, jpegFile.FullName), out output);
				jpegFile.Refresh();
				image.Log += output;
			}
			// With jpegtran disabled, the output file is never created, so this falls through to
			// "none".
			if (jpegFile.Exists && image.Original.Length > jpegFile.Length)
			{
				image.Optimized = jpegFile;
				image.ProcessedWith = "jpegtran";
			}
			else
			{
				image.Optimized = image.Original;
				image.ProcessedWith = "none";
			}
			image.Log += "jpegtran Output:\n" + new string('-', 15) + "\n" + output;
		}

		private void OptimizePNG(OptimizedImage image, DirectoryInfo dirInfo)
		{
			string output = "";
			var optipngFile = new FileInfo(Path.Combine(dirInfo.FullName, "optipng_" + image.Original.Name));
			if (SettingsUtil.Current.OptiPngEnable)
			{
				image.Log += string.Format("Running optipng: {0} {1}\n\n", Path.Combine(BaseToolFolder, "optipng.exe"),
					string.Format(SettingsUtil.Current.OptiPngParameters, image.Original.FullName, optipngFile.FullName));
				StartProcess(Path.Combine(BaseToolFolder, "optipng.exe"), string.Format(SettingsUtil.Current.OptiPngParameters, image.Original.FullName, optipngFile.FullName), out output);
				optipngFile.Refresh();
				image.Log += "optipng output:\n" + new string('-', 15) + "\n" + output;
			}
			FileInfo defloptFile = new FileInfo(Path.Combine(dirInfo.FullName, "deflopt_" + image.Original.Name));
			if (SettingsUtil.Current.DeflOptEnable)
			{
				if (optipngFile.Exists && optipngFile.Length < image.Original.Length)
				{
					// deflopt works on a copy of whichever file is smaller, the optipng output or
					// the original, so the optipng result stays on disk for the comparison below.
					defloptFile = optipngFile.CopyTo(optipngFile.FullName.Replace("optipng_", "deflopt_"), false);
				}
				else
				{
					defloptFile = image.Original.CopyTo(Path.Combine(dirInfo.FullName, "deflopt_" + image.Original.Name));
				}
				image.Log += string.Format("Running deflopt: {0} {1}\n\n", Path.Combine(BaseToolFolder, "deflopt.exe"),
					string.Format(SettingsUtil.Current.DeflOptParameters, image.Original.FullName, optipngFile.FullName));
				// Only {0} is supplied here, so deflopt rewrites defloptFile in place.
				StartProcess(Path.Combine(BaseToolFolder, "deflopt.exe"), string.Format(SettingsUtil.Current.DeflOptParameters, defloptFile.FullName), out output);
				defloptFile.Refresh();
				image.Log += "deflopt output:\n" + new string('-', 15) + "\n" + output;
			}
			image.Log += string.Format("{0}\nFinal stats: \n\toriginal: {1} bytes",new string('-', 15), image.Original.Length);
			if (optipngFile.Exists)
			{
				image.Log += string.Format("\n\toptipng size: {0} bytes", optipngFile.Length);
			}
			if (defloptFile.Exists)
			{
				image.Log += string.Format("\n\tdeflopt size: {0} bytes", defloptFile.Length);
			}
			// Picks the smallest candidate that beats the original. For example, original 1000,
			// optipng 800 and deflopt 780: the first test fails because 800 is not below 780, and
			// the second fails because optipng exists and beat the original. The third then yields
			// "optipng + deflopt", since deflopt ran on the optipng copy.
			if ((optipngFile.Exists && optipngFile.Length < image.Original.Length) || (defloptFile.Exists && defloptFile.Length < image.Original.Length))
			{
				if (optipngFile.Exists && (!defloptFile.Exists || optipngFile.Length < defloptFile.Length))
				{
					image.Optimized = optipngFile;
					image.ProcessedWith = "optipng";
				} 
				else if (!optipngFile.Exists || optipngFile.Length >= image.Original.Length)
				{
					image.Optimized = defloptFile;
					image.ProcessedWith = "deflopt";
				}
				else if (defloptFile.Exists)
				{
					image.Optimized = defloptFile;
					image.ProcessedWith = "optipng + deflopt";
				}
			}
			else
			{
				image.Optimized = image.Original;
				image.ProcessedWith = "none";
			}
			image.Log += "\nWinner is " + image.ProcessedWith;
		}

		/// <summary>
		/// The exit code is returned but callers ignore it. Success is judged only by whether the
		/// output file exists and is smaller.
		/// </summary>
		private int StartProcess(string process, string arguments, out string output)
		{
			output = "";
			ProcessStartInfo info = new ProcessStartInfo();
			info.FileName = process;
			info.Arguments = arguments;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.UseShellExecute = false;
			info.CreateNoWindow = true;
			using (var proc = Process.Start(info))
			{
				// The error output is read at the same time, so a tool that fills it is not blocked
				// while its standard output is still open.
				var errorText = proc.StandardError.ReadToEndAsync();
				var outputText = proc.StandardOutput.ReadToEnd();
				proc.WaitForExit();
				output = outputText + errorText.Result;
				return proc.ExitCode;
			}
		}
	}
}
