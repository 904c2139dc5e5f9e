using Amazon.S3.Model;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace VelraDex.Tests
{
	public class RulesTests
	{
		[Fact]
		public void BackupKeysAreParsedByTheirParts()
		{
			var index = new S3BackupItem(new S3Object { Key = "MYPC/MYPC-2024-01-02+1030[FULL].zip" });
			Assert.True(index.IsValidArchive && index.IsIndex && index.IsFullBackup);
			Assert.Equal("MYPC", index.S3_Repo);
			Assert.Equal(new DateTime(2024, 1, 2, 10, 30, 0), index.ArchiveDate);

			var data = new S3BackupItem(new S3Object { Key = "MYPC/MYPC-2024-01-03+1145/part1.bld" });
			Assert.True(data.IsValidArchive);
			Assert.False(data.IsIndex || data.IsFullBackup);
			Assert.Equal("part1.bld", data.S3_DataSet);

			var other = new S3BackupItem(new S3Object { Key = "MYPC/MYPC-2024-01-03+1145/part1.zip" });
			Assert.False(other.IsValidArchive);
			Assert.Null(other.S3_Repo);
			Assert.False(new S3BackupItem(new S3Object { Key = "MYPC-2024-01-03+1145.zip" }).IsValidArchive);
			Assert.False(new S3BackupItem(new S3Object { Key = "MYPC/x/y/MYPC-2024-01-03+1145.bld" }).IsValidArchive);
			Assert.False(new S3BackupItem(new S3Object { Key = "MYPC/MYPC-2024-01+1145.zip" }).IsValidArchive);
			Assert.Null(S3BackupItem.GetDateFromArchiveName("2024-01-03.zip"));
			Assert.Null(S3BackupItem.GetDateFromArchiveName("2024-Jan-03+1145.zip"));
			Assert.Null(S3BackupItem.GetDateFromArchiveName("2024-02-30+1145.zip"));
		}

		[Fact]
		public async Task AMissingArchiveIsNullAndFailsTheIndex()
		{
			Harness.PutBackups("validate");
			var missing = "2023-12-31+0900[FULL].zip";
			Assert.Equal("validate/validate-" + Harness.Full, (await Form1.GetArchive(Harness.Full, "validate")).S3_Key);
			Assert.Null(await Form1.GetArchive(missing, "validate"));

			var index = new ConcurrentDictionary<string, IndexInformation>();
			index["a"] = new IndexInformation { Source = Harness.Source, ContainedInArchive = Harness.Full };
			Assert.True(await index.ValidateIndex("validate"));
			index["c"] = new IndexInformation { Source = Harness.Source, ContainedInArchive = missing };
			Assert.False(await index.ValidateIndex("validate"));
		}

		[Fact]
		public void SeekableStreamReadsAZipAcrossMorePagesThanItKeeps()
		{
			var random = new Random(1);
			var content = new string(Enumerable.Range(0, 20000).Select(_ => (char)random.Next(33, 127)).ToArray());
			Harness.PutArchive("stream", Harness.Full, null, ("big.txt", content));
			using(var stream = new SeekableS3Stream(Harness.Client, Harness.Credential.repo, "stream/stream-" + Harness.Full, 1000, 2))
			using(var zip = new ZipArchive(stream, ZipArchiveMode.Read))
			using(var reader = new StreamReader(zip.GetEntry("Documents/big.txt").Open()))
			{
				Assert.Equal(content, reader.ReadToEnd());
			}
		}
	}
}
