/*
 * Defines the base for sources that list image URLs from one page. It holds the page URI, raises
 * UpdateEvent with text messages and turns page-relative links into absolute ones. ClientImageSave
 * returns the keys found by WebUtils.FindAllImages.
 */
using System;
using System.Collections.Generic;

namespace CalmeTec.Core
{
	public abstract class ImageSaveBase : IDisposable
	{
		public static string LOG_LOG = "_log.txt";
		public static string SAVE_LOG = "_save.txt";
		public static string OPTIMIZATION_LOG = "_optimization.txt";
		public static string _SEP = "{#}";

		public abstract List<string> GetImagesFromUrl();

		public event EventHandler<UpdateEventArgs> UpdateEvent;

		protected Uri _page;

		public ImageSaveBase(Uri pageToProcess)
		{
			_page = pageToProcess;
		}
		protected void RaiseUpdateEvent(string message)
		{
			// The handler list is copied to a local first, so a handler removed between the null
			// check and the call cannot cause a null call.
			EventHandler<UpdateEventArgs> evt = this.UpdateEvent;
			if (evt != null)
			{
				evt(this, new UpdateEventArgs() { Message = message });
			}
		}

		protected string ToAbsolute(string contentUrl)
		{
			var originalUri = _page;
			Uri resultUri = null;
			if (contentUrl.StartsWith("//"))
			{
				return originalUri.Scheme + ":" + contentUrl;
			}
			else if (contentUrl.StartsWith("/"))
			{
				return originalUri.Scheme + "://" + originalUri.Authority + contentUrl;
			}
			else if (contentUrl.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) || contentUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
			{
				return contentUrl;
			}
			else
			{
				Uri relativeUri;
				if (Uri.TryCreate(contentUrl, UriKind.Relative, out relativeUri) && Uri.TryCreate(originalUri, relativeUri, out resultUri))
				{
					return resultUri.ToString();
				}
			}
			return null;
		}

		public abstract void Dispose();
	}

	public class ClientImageSave : ImageSaveBase
	{
		public ClientImageSave(Uri uri)
			: base(uri)
		{
			
		}

		public override List<string> GetImagesFromUrl()
		{
			return new List<string>(new WebUtils(_page).FindAllImages(FindImageType.All).Keys);
		}

		public override void Dispose()
		{
			
		}
	}
}
