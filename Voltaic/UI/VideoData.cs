using System;
using conversionDLL;

namespace Voltaic.UI
{
	/// <summary>
	/// A clip in the conversion list: its file, its details, its id in the previewer's playlist
	/// and the part of it to keep.
	/// </summary>
	internal class VideoData
	{
		public String filename;
		public Convert.FormatDetails details;
		public int playlistId;
		public bool doTrim;
		public TrimPoints trim;

		public VideoData(String filename, Convert.FormatDetails details)
		{
			this.filename = filename;
			this.details = details;
		}
	}
}
