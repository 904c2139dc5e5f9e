using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace VelraDex
{
	public static class Form1
	{
		public static Credential credential;

		public static readonly string IndexFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelraDex", "archive.idx");

		// The repository's listing, kept per folder.
		private static ConcurrentDictionary<string, List<S3BackupItem>> archive_collections = new ConcurrentDictionary<string, List<S3BackupItem>>();

		public static async Task<List<S3BackupItem>> GetArchiveCollection(string folder, bool refresh)
		{
			if(!refresh && archive_collections.TryGetValue(folder, out var cached))
				return cached;

			AmazonS3Client S3Client = new AmazonS3Client(credential.ui, credential.getSecret, RegionEndpoint.USEast1);
			var request = new ListObjectsV2Request { BucketName = credential.repo, Prefix = folder + "/" };
			var archive_list = new List<S3BackupItem>();
			ListObjectsV2Response response;
			do
			{
				response = await S3Client.ListObjectsV2Async(request);
				archive_list.AddRange(response.S3Objects.Select(x => new S3BackupItem(x)).Where(x => x.IsValidArchive));
				request.ContinuationToken = response.NextContinuationToken;
			} while(response.IsTruncated);

			archive_collections[folder] = archive_list;
			return archive_list;
		}

		public static async Task<S3BackupItem> GetArchive(string archive, string folder)
		{
			var archive_list = await GetArchiveCollection(folder, false);
			return archive_list.FirstOrDefault(x => x.IsIndex && x.S3_ArchiveName.TrimStart(x.S3_Repo + "-") == archive);
		}

		public static void OpenExplorerWindow(string path)
		{
			Process.Start("explorer.exe", $"\"{path}\"");
		}
	}
}
