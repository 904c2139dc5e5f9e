using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace VelraDex.Tests
{
	public class RestoreNavigatorTests
	{
		[Fact]
		public void ListsLocalIndexThenBackupsNewestFirst()
		{
			Harness.PutBackups("list");
			// A key whose time is cut short is no backup, and the rest are still listed.
			Harness.PutArchive("list", "2024-01-04+11.zip", null);
			Harness.LocalIndex(Harness.Index(("b.txt", Harness.Full)));
			Window.Show("list", window =>
			{
				window.Until(() => window.List.Items.Count == 3);
				var names = window.List.Items.Cast<object>().Select(window.List.GetItemText).ToList();
				Assert.Equal("Local Index", names[0]);
				Assert.Matches(@"^1-03-2024 11:45 AM Incremental \d+ B$", names[1]);
				Assert.Matches(@"^1-02-2024 10:30 AM Full \d+ B$", names[2]);
			});
		}

		[Fact]
		public void EmptyFolderShowsEmptyVault()
		{
			Harness.LocalIndex(null);
			Window.Show("empty", window =>
			{
				window.Until(() => window.Captions.Contains("Empty Vault"));
				Assert.Empty(window.List.Items);
			});
		}

		[Fact]
		public void LocalIndexTreeFlagsFilesOfMissingArchives()
		{
			Harness.PutBackups("local");
			Harness.LocalIndex(Harness.Index(("sub\\a.txt", Harness.Full), ("c.txt", "2023-12-31+0900[FULL].zip")));
			Window.Show("local", window =>
			{
				window.Until(() => window.Tree.Nodes.Count == 1);
				Assert.Equal(new[] { "Archive Incomplete Warning" }, window.Captions);
				Assert.Equal("Local Index", window.Tree.Nodes[0].Text);
				Assert.Equal(Harness.Source, window.Tree.Nodes[0].Nodes.Cast<TreeNode>().Single().Text);
				var a = window.Tree.Nodes.Find("a.txt", true).Single();
				Assert.Equal("sub", a.Parent.Text);
				Assert.Equal("a.txt (Updated: 1-02-2024 10:30 AM)", a.Text);
				Assert.NotEqual(Color.MediumVioletRed, a.BackColor);
				Assert.Equal(Color.MediumVioletRed, window.Tree.Nodes.Find("c.txt", true).Single().BackColor);
			});
		}

		[Fact]
		public void SelectingABackupShowsItsIndexReadOnce()
		{
			Harness.PutBackups("browse");
			Harness.LocalIndex(null);
			Window.Show("browse", window =>
			{
				window.Until(() => window.List.Items.Count == 2);
				window.List.SelectedIndex = 0;
				Assert.Equal("1-03-2024 11:45 AM Incremental", window.Tree.Nodes[0].Text);
				Assert.Equal("b.txt (Updated: 1-03-2024 11:45 AM)", window.Tree.Nodes.Find("b.txt", true).Single().Text);
				var index_copy = window.Backup(0).TemporaryArchiveLocation;
				window.List.SelectedIndex = 1;
				window.List.SelectedIndex = 0;
				Assert.Equal(index_copy, window.Backup(0).TemporaryArchiveLocation);
			});
		}

		[Fact]
		public void BackupWithoutIndexIsNotSupported()
		{
			Harness.PutArchive("noindex", Harness.Full, null, ("b.txt", "B1"));
			Harness.LocalIndex(null);
			Window.Show("noindex", window =>
			{
				window.Until(() => window.List.Items.Count == 1);
				window.List.SelectedIndex = 0;
				Assert.Single(window.Captions);
				Assert.Empty(window.Tree.Nodes);
				Assert.Null(window.Backup(0).TemporaryArchiveLocation);
			});
		}

		[Fact]
		public void RestoresAFolderAndAFileFromTheArchivesThatHoldThem()
		{
			Harness.PutBackups("restore");
			Harness.LocalIndex(null);
			var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
			var from_incremental = Path.Combine(downloads, "Restore from restore-2024-01-03+1145", "Documents");
			var from_full = Path.Combine(downloads, "Restore from restore-2024-01-02+1030[FULL]", "Documents");
			Window.Show("restore", window =>
			{
				window.Until(() => window.List.Items.Count == 2);
				window.List.SelectedIndex = 0;
				window.Download(window.Tree.Nodes[0].Nodes[0]);
				window.Until(() => window.Status == "Download Complete");
				Assert.Equal("A1", File.ReadAllText(Path.Combine(from_incremental, "sub", "a.txt")));
				Assert.Equal("B2", File.ReadAllText(Path.Combine(from_incremental, "b.txt")));

				window.List.SelectedIndex = 1;
				window.Download(window.Tree.Nodes.Find("b.txt", true).Single());
				window.Until(() => File.Exists(Path.Combine(from_full, "b.txt")));
				Assert.Equal("B1", File.ReadAllText(Path.Combine(from_full, "b.txt")));
				Assert.False(File.Exists(Path.Combine(from_full, "sub", "a.txt")));

				window.Download(window.Tree.Nodes.Find("b.txt", true).Single());
				window.Until(() => window.Status.StartsWith("Unable to restore"));
			});
		}

		[Fact]
		public void FileExitClosesTheWindow()
		{
			Window.Show("exit", window =>
			{
				((ToolStripMenuItem)window.Form.MainMenuStrip.Items[0]).DropDownItems[0].PerformClick();
				Assert.True(window.Form.IsDisposed);
			});
		}
	}
}
