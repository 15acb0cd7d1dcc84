/*
 * Writes status messages to the console and to a static log shared by every instance. It also has
 * a background-worker handler that saves the web image named by its argument into _outputFolder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace CalmeTec.Core
{
	public class ImageResolver
	{
		/// <summary>
		/// Static, so text from all instances piles up in one buffer.
		/// </summary>
		private static StringBuilder _log = new StringBuilder();

		private ImageOptimizer op;
		private List<OptimizedImage> _opImgList;
		
		string _outputFolder = "";

		public ImageResolver(int numThreads)
		{

		}

		void worker_SaveImagesFromWeb(object sender, DoWorkEventArgs e)
		{
			WebUtils.SaveImage(e.Argument.ToString(), _outputFolder);
		}

		void imgSave_UpdateEvent(object sender, UpdateEventArgs e)
		{
			Output(e.Message);
		}

		void Output(string text)
		{
			System.Console.WriteLine(text);
			_log.AppendLine(text);
		}
	}
}
