using System.Collections.Generic;

namespace VelraDex
{
	public class SettingsInfo
	{
		// This machine's folder in the bucket, the first segment of every archive key.
		public string DestinationFolder;
		public List<PreCopyItem> SourcePreCopyMap = new List<PreCopyItem>();

		public class PreCopyItem
		{
			public string path;
		}
	}
}
