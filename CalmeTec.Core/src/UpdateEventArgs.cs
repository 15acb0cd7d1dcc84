/*
 * Carries the text of one status update raised through ImageSaveBase.UpdateEvent.
 */
using System;

namespace CalmeTec.Core
{
	public class UpdateEventArgs : EventArgs
	{
		public string Message { get; set; }
	}
}
