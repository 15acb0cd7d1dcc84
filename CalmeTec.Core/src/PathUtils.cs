/*
 * Walks a folder tree lazily and yields an OptimizedImage for each file whose type is enabled in
 * settings and whose name matches no ignore pattern. Subfolders are entered only when recursion is
 * on and their names match no folder-ignore pattern. Both pattern lists are comma-separated
 * wildcards taken from SettingsUtil.Current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace CalmeTec.Core
{
	public class PathUtils
	{
		/// <summary>
		/// Yields the folder's own files first, then each allowed subfolder depth-first. The
		/// starting folder itself is never checked against the ignore list.
		/// </summary>
		public static IEnumerable<OptimizedImage> FindImagesRecursive(string path, bool recurse)
		{
			var files = Directory.GetFiles(path);
			foreach (var file in files)
			{
				if (IsFileAllowed(file))
				{
					yield return new OptimizedImage(file);
				}
			}
			if (recurse)
			{
				var dirs = Directory.GetDirectories(path);
				foreach (var dir in dirs)
				{
					if (IsFolderAllowed(dir))
					{
						var ri = FindImagesRecursive(dir, recurse);
						foreach (var i in ri)
						{
							yield return i;
						}
					}
				}
			}
		}

		public static bool IsFolderAllowed(string dir)
		{
			if (string.IsNullOrEmpty(SettingsUtil.Current.GlobalFolderIgnore))
			{
				return true;
			}
			var ignore = SettingsUtil.Current.GlobalFolderIgnore;
			var dirInfo = new DirectoryInfo(dir);
			foreach (var pattern in ignore.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
			{
				// Each wildcard becomes an anchored regex that must match the whole name. For
				// example, "obj*" becomes "^obj.*?$". Other characters keep their regex meaning,
				// so a dot matches any character.
				var p = "^" + pattern.Trim().Replace("*", ".*?") + "$";
				if (Regex.IsMatch(dirInfo.Name, p))
				{
					return false;
				}
			}
			return true;
		}

		public static bool IsFileAllowed(string file)
		{
			// The extension check ignores case. A file whose type is disabled is rejected before
			// any ignore pattern is tried.
			if (!((SettingsUtil.Current.EnablePng && file.ToUpperInvariant().EndsWith(".PNG")) ||
				(SettingsUtil.Current.EnableJpg && (file.ToUpperInvariant().EndsWith(".JPG") || file.ToUpperInvariant().EndsWith(".JPEG"))) ||
				(SettingsUtil.Current.EnableGif && file.ToUpperInvariant().EndsWith(".GIF"))))
			{
				return false;
			}
			if (string.IsNullOrEmpty(SettingsUtil.Current.GlobalIgnoreImage))
			{
				return true;
			}
			var ignore = SettingsUtil.Current.GlobalIgnoreImage;
			var fileInfo = new FileInfo(file);
			foreach (var pattern in ignore.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
			{
				var p = "^" + pattern.Trim().Replace("*", ".*?") + "$";
				if (Regex.IsMatch(fileInfo.Name, p))
				{
					return false;
				}
			}
			return true;
		}
	}
}
