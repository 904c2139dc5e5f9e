using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelraDex.Tests
{
	// The repository in moto, laid out as the backup writes it; each test uses a folder of its own.
	static class Harness
	{
		public const string Source = @"C:\Users\me\Documents";
		public const string Full = "2024-01-02+1030[FULL].zip";
		public const string Incremental = "2024-01-03+1145.zip";
		public static readonly Credential Credential = new Credential { ui = "testing", getSecret = "testing", repo = "velradex-" + Guid.NewGuid().ToString("N") };
		public static readonly AmazonS3Client Client = new AmazonS3Client(Credential.ui, Credential.getSecret, RegionEndpoint.USEast1);

		static Harness()
		{
			Client.PutBucket(Credential.repo);
			Form1.credential = Credential;
		}

		// archive.idx: each file, by its path inside Source, mapped to the archive that holds it.
		public static string Index(params (string path, string archive)[] files)
		{
			return JsonConvert.SerializeObject(files.ToDictionary(x => Source + "\\" + x.path, x => new IndexInformation { Source = Source, ContainedInArchive = x.archive }));
		}

		public static void PutArchive(string folder, string archive, string index, params (string path, string content)[] files)
		{
			var entries = files.Select(x => (name: "Documents/" + x.path, x.content)).ToList();
			if(index != null) entries.Add(("archive.idx", index));
			var zip = new MemoryStream();
			using(var archive_zip = new ZipArchive(zip, ZipArchiveMode.Create, true))
			{
				foreach(var entry in entries)
				{
					using(var writer = new StreamWriter(archive_zip.CreateEntry(entry.name).Open()))
						writer.Write(entry.content);
				}
			}
			zip.Position = 0;
			Client.PutObject(new PutObjectRequest { BucketName = Credential.repo, Key = $"{folder}/{folder}-{archive}", InputStream = zip });
		}

		// The full backup holds sub\a.txt and b.txt; the incremental one a newer b.txt.
		public static void PutBackups(string folder)
		{
			PutArchive(folder, Full, Index(("sub\\a.txt", Full), ("b.txt", Full)), ("sub\\a.txt", "A1"), ("b.txt", "B1"));
			PutArchive(folder, Incremental, Index(("sub\\a.txt", Full), ("b.txt", Incremental)), ("b.txt", "B2"));
		}

		// Writes the local index, or removes it when index is null.
		public static void LocalIndex(string index)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Form1.IndexFile));
			if(index == null) File.Delete(Form1.IndexFile);
			else File.WriteAllText(Form1.IndexFile, index);
		}
	}

	// The form as Program shows it, on the one UI thread that Mono's WinForms serves well; message
	// boxes are closed as they open and their captions kept.
	class Window
	{
		private static BlockingCollection<Action> ui_work = new BlockingCollection<Action>();

		public RestoreNavigator Form;
		public List<string> Captions = new List<string>();
		public ListBox List => (ListBox)Form.Controls.Find("listBox1", true)[0];
		public TreeView Tree => (TreeView)Form.Controls.Find("treeView1", true)[0];
		public string Status => ((StatusStrip)Form.Controls.Find("statusStrip1", true)[0]).Items[0].Text;

		static Window()
		{
			var thread = new Thread(() =>
			{
				foreach(var work in ui_work.GetConsumingEnumerable())
					work();
			}) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		public static void Show(string folder, Action<Window> test)
		{
			ExceptionDispatchInfo error = null;
			var done = new ManualResetEventSlim();
			ui_work.Add(() =>
			{
				var window = new Window { Form = new RestoreNavigator(Harness.Credential, new SettingsInfo { DestinationFolder = folder }) };
				var timer = new System.Windows.Forms.Timer { Interval = 100 };
				timer.Tick += (s, e) =>
				{
					foreach(var box in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList())
					{
						window.Captions.Add(box.Text);
						box.Close();
					}
				};
				try
				{
					timer.Start();
					window.Form.Show();
					test(window);
				}
				catch(Exception e)
				{
					error = ExceptionDispatchInfo.Capture(e);
				}
				timer.Dispose();
				window.Form.Dispose();
				done.Set();
			});
			done.Wait();
			error?.Throw();
		}

		// Pumps the form's messages until done holds, for 30 seconds at most.
		public void Until(Func<bool> done)
		{
			var end = DateTime.Now.AddSeconds(30);
			while(!done() && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			Assert.True(done());
		}

		public S3BackupItem Backup(int index)
		{
			var item = List.Items[index];
			return (S3BackupItem)item.GetType().GetProperty("Tag").GetValue(item);
		}

		// Right-click > Download on a node, as a person would, after the status bar's 0.3 s throttle.
		public void Download(TreeNode node)
		{
			Thread.Sleep(400);
			Tree.SelectedNode = node;
			node.ContextMenuStrip.Items[0].PerformClick();
		}
	}
}
