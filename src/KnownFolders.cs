using System;
using System.IO;

namespace VelraDex
{
	public enum KnownFolder
	{
		Downloads
	}

	public static class KnownFolders
	{
		public static string GetPath(KnownFolder folder)
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder.ToString());
		}
	}
}
