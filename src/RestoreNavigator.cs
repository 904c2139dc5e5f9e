/*
 * Lets a user browse backup indexes and restore chosen files into the Downloads folder. On load
 * the list box is filled with a "Local Index" string, if the local index file exists, and with the
 * index archives found in the S3 repository. Selecting an entry gets that index, extracting
 * archive.idx from the zip for cloud entries, and ReadIndex turns it into a tree of source, folder
 * and file nodes. Download gathers the file entries under the chosen node, grouped by the archive
 * that holds each one. Each file is then pulled from that archive's zip into a "Restore from
 * <archive>" folder. source_map is filled while the tree is built and reused during download, and
 * dl_active keeps a second download from starting while one runs.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Amazon;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;

namespace VelraDex
{
	public class RestoreNavigator : Form
	{
		/// <summary>
		/// Gives the key values and bucket name (repo) to every S3 client and request made here.
		/// </summary>
		private Credential credential;
		private SettingsInfo settings;

		/// <summary>
		/// Entries of the index shown in the tree, keyed by the file path as stored in the index.
		/// </summary>
		private ConcurrentDictionary<string, IndexInformation> current_index = new ConcurrentDictionary<string, IndexInformation>();
		/// <summary>
		/// Maps each index Source string to an anonymous object whose name labels the top tree
		/// level and names the restore subfolder, and whose path is trimmed off keys.
		/// GetLocalizedPath fills it lazily, and it is never cleared, so entries carry over between
		/// selected indexes.
		/// </summary>
		private Dictionary<string, dynamic> source_map = new Dictionary<string, dynamic>();
		private MenuStrip menuStrip1;
		private StatusStrip statusStrip1;
		private ToolStripMenuItem fileToolStripMenuItem;
		private ToolStripMenuItem exitToolStripMenuItem;
		private SplitContainer splitContainer1;
		private ListBox listBox1;
		private TreeView treeView1;
		private ToolStripStatusLabel toolStripStatusLabel1;
		/// <summary>
		/// Time of the last status-label change, used by WriteMessage to limit how often the label
		/// updates.
		/// </summary>
		private DateTime lastupdate = DateTime.MinValue;
		private ContextMenuStrip contextMenuStrip1;
		private ToolStripMenuItem downloadToolStripMenuItem;
		private bool dl_active = false;
		private IContainer components = null;

		public RestoreNavigator(Credential credential, SettingsInfo settings)
		{
			InitializeComponent();
			this.credential = credential;
			this.settings = settings;

			// The list box shows the anonymous items by their name property; the plain "Local
			// Index" string is shown as itself.
			listBox1.DisplayMember = "name";
		}

		private async void RestoreNavigator_Load(object sender, EventArgs e)
		{
			await GetCloudList();
			if(File.Exists(Form1.IndexFile))
				await ReadIndex(Form1.IndexFile, "Local Index");
		}

		private async Task<bool> GetCloudList()
		{
			WriteMessage("Connecting");

			var archive_list = await Form1.GetArchiveCollection(settings.DestinationFolder, true);

			// "Local Index" is added before the empty check, so it is still listed when the cloud
			// holds no archives.
			if(File.Exists(Form1.IndexFile))
				listBox1.Items.Add("Local Index");

			if(archive_list.Count == 0)
			{
				MessageBox.Show("No data in backup repository for this machine.", "Empty Vault", MessageBoxButtons.OK);
				return false;
			}

			// Newest first, and only archives flagged as indexes are listed; each label is date,
			// Full or Incremental, then object size, and Tag keeps the S3BackupItem for later
			// selection.
			foreach(var archive_item in archive_list.OrderByDescending(x => x.ArchiveDate))
			{
				if(!archive_item.IsIndex) continue;
				listBox1.Items.Add(new { name = $"{archive_item.ArchiveDate.ToString("M-dd-yyyy hh:mm tt")} {(archive_item.IsFullBackup ? "Full" : "Incremental")} {archive_item.Object.Size.ConvertToSize()}", Tag = archive_item });
			}
			return true;
		}

		private async Task<bool> ReadIndex(string path, string archive_name)
		{
			current_index.DeserializeFromDisk(path);
			var result = await current_index.ValidateIndex(settings.DestinationFolder);
			// The warning does not stop the tree from being built.
			if(!result) MessageBox.Show("This archive has references to files stored in a backup which failed to be uploaded to the repository.\n\nYou may be unable to restore some or all of the files to this specific point in time.\n\nWe will attempt to recover them from one of your previous Full or Incremental Backups.", "Archive Incomplete Warning", MessageBoxButtons.OK);

			treeView1.Nodes.Clear();
			treeView1.Nodes.Add(archive_name);
			foreach(var file in current_index)
			{
				// This call must come before the source_map lookup below, because it is what adds
				// the Source entry.
				var path_name = GetLocalizedPath(file);
				var file_item = file.Value;
				List<string> path_parts = new List<string>();
				path_parts.Add(source_map[file_item.Source].name);
				// A localized path of "\docs\a.txt" splits, with empty entries dropped, into docs
				// and a.txt; with the source name in front, the loop below creates or reuses nodes
				// for the source and docs, and a.txt becomes the leaf.
				path_parts.AddRange(path_name.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
				var sibling = treeView1.Nodes[0];
				for(int i = 0; i < path_parts.Count - 1; ++i)
				{
					var pathPart = path_parts[i];
					// Folder nodes are matched by text, so files sharing a folder land under one
					// node.
					var treeNode = sibling.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == pathPart);

					if(treeNode == null)
					{
						treeNode = new TreeNode(pathPart)
						{ ContextMenuStrip = contextMenuStrip1 };
						sibling.Nodes.Add(treeNode);
					}
					sibling = treeNode;
				}

				var path_file_name = path_parts[path_parts.Count - 1];
				var backup_status_date = S3BackupItem.GetDateFromArchiveName(file_item.ContainedInArchive);
				var backup_status_day = backup_status_date.Value.ToString("M-dd-yyyy hh:mm tt");
				var treenode = new TreeNode("{fileName} (Updated: {statusString})".Replace("{fileName}", path_file_name).Replace("{statusString}", backup_status_day));
				var backup_from_archive = await Form1.GetArchive(file_item.ContainedInArchive, settings.DestinationFolder);
				// Marks files whose containing archive cannot be found in the repository.
				if(backup_from_archive == null) treenode.BackColor = Color.MediumVioletRed;
				treenode.Name = path_file_name;
				// The whole index entry is stored on the leaf; getTreeItem reads it back to decide
				// what to download.
				treenode.Tag = file;
				treenode.ContextMenuStrip = contextMenuStrip1;
				sibling.Nodes.Add(treenode);
			}

			return true;
		}
		/// <summary>
		/// Resolves Source in three steps: a directory that exists gives its folder name; otherwise
		/// a SourcePreCopyMap folder whose last segment equals the whole Source gives its full
		/// path; otherwise Source is used as both name and path.
		/// </summary>
		private string GetLocalizedPath(KeyValuePair<string, IndexInformation> Item)
		{
			if(!source_map.ContainsKey(Item.Value.Source))
			{
				var dir = new DirectoryInfo(Item.Value.Source);
				if(dir.Exists)
				{
					source_map.Add(Item.Value.Source, new { name = dir.Name, path = Item.Value.Source });
				}
				else
				{
					// search the backup list for this item.
					foreach(var local_dir in settings.SourcePreCopyMap)
					{
						var dir_info = new DirectoryInfo(local_dir.path);
						if(dir_info.Exists)
						{
							if(dir_info.Name == Item.Value.Source)
							{
								source_map.Add(Item.Value.Source, new { name = dir_info.Name, path = dir_info.FullName });
								break;
							}
						}
					}
					if(!source_map.ContainsKey(Item.Value.Source))
					{
						source_map.Add(Item.Value.Source, new { name = Item.Value.Source, path = Item.Value.Source });
					}
				}
			}
			// The verbatim-looking literal is the C# string \\?\ , the long-path prefix removed
			// before the mapped path is trimmed.
			return Item.Key.Replace("\\\\?\\", "").TrimStart((string)source_map[Item.Value.Source].path);
		}

		/// <summary>
		/// Off the UI thread, the call is re-posted through BeginInvoke. On it, the label changes
		/// only if more than 0.3 s have passed or force_refresh is set; a message sent 0.1 s after
		/// the last one is dropped, not queued.
		/// </summary>
		void WriteMessage(string message, bool force_refresh = false)
		{
			if(this.InvokeRequired)
			{
				BeginInvoke((MethodInvoker)delegate()
				{
					WriteMessage(message, force_refresh);
				});
			}
			else
			{
				if((DateTime.Now - lastupdate).TotalSeconds > 0.3 || force_refresh)
				{
					toolStripStatusLabel1.Text = message;
					lastupdate = DateTime.Now;
				}
			}
		}

		private async void listBox1_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The item is either the "Local Index" string or an anonymous object, so dynamic is
			// used to reach Tag.
			dynamic selected_item = listBox1.SelectedItem;
			if(selected_item is string)
			{
				if(File.Exists(Form1.IndexFile))
					await ReadIndex(Form1.IndexFile, "Local Index");
			}
			else
			{
				var s3item = (S3BackupItem)selected_item.Tag;
				// The index is extracted only when no copy is cached or the cached copy is gone;
				// the result is kept on the item and reused on later selections.
				if(string.IsNullOrEmpty(s3item.TemporaryArchiveLocation) || !File.Exists(s3item.TemporaryArchiveLocation))
				{
					AmazonS3Client S3Client = new AmazonS3Client(credential.ui, credential.getSecret, RegionEndpoint.USEast1);
					var bucketName = credential.repo;
					var objectKey = s3item.Object.Key;
					GetObjectRequest request = new GetObjectRequest
					{
						BucketName = bucketName,
						Key = objectKey
					};
					var search = "archive.idx";
					// Null is returned when the zip has no archive.idx; File.Exists(null) is
					// false, so the tree is then left as it was.
					s3item.TemporaryArchiveLocation = GetFileFromArchiveZip(s3item, search);
				}
				if(File.Exists(s3item.TemporaryArchiveLocation))
					await ReadIndex(s3item.TemporaryArchiveLocation, $"{s3item.ArchiveDate.ToString("M-dd-yyyy hh:mm tt")} {(s3item.IsFullBackup ? "Full" : "Incremental")}");
			}
		}

		/// <summary>
		/// Opens the object as a seekable stream so ZipArchive can jump to the central directory
		/// and the one entry wanted. The caller owns the returned temp file.
		/// </summary>
		string GetFileFromArchiveZip(S3BackupItem backupItem, string fileName)
		{
			AmazonS3Client S3Client = new AmazonS3Client(credential.ui, credential.getSecret, RegionEndpoint.USEast1);
			var bucketName = credential.repo;
			var objectKey = backupItem.Object.Key;

			// GetTempFileName creates an empty file; it is deleted when the entry is missing,
			// otherwise overwritten by FileMode.Create.
			var tempFile = Path.GetTempFileName();
			GetObjectRequest request = new GetObjectRequest
			{
				BucketName = bucketName,
				Key = objectKey
			};
			using(SeekableS3Stream s3Stream = new SeekableS3Stream(S3Client, bucketName, objectKey, 26214400, 20))
			using(ZipArchive zipArchive = new ZipArchive(s3Stream, ZipArchiveMode.Read))
			{
				var entry = zipArchive.GetEntry(fileName);
				if(entry == null)
				{
					MessageBox.Show("Archive Format not supported by tis version of Archive Explorer.");
					File.Delete(tempFile);
					return null;
				}
				using(var fileStream = entry.Open())
				using(var unzippedStream = new FileStream(tempFile, FileMode.Create))
				{ fileStream.CopyTo(unzippedStream); }
			}
			return tempFile;
		}

		private async void downloadToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if(dl_active) return;

			// When the sender is not a tree node, the tree's selected node is used; a right-click
			// in treeView_MouseClick sets it.
			var node = sender as TreeNode;
			if(node == null) node = treeView1.SelectedNode;
			if(node == null) return;
			dl_active = true;

			ConcurrentDictionary<string, List<KeyValuePair<string, IndexInformation>>> ToDownload = new ConcurrentDictionary<string, List<KeyValuePair<string, IndexInformation>>>();
			await getTreeItem(node, ToDownload);

			// Archives are handled one after another, each awaited before the next.
			foreach(var kv in ToDownload)
			{
				await downloadItems(kv.Key, kv.Value);
			}
			// Opens the same folder name that downloadItems builds from GetSelectedArchive.
			Form1.OpenExplorerWindow(Path.Combine(KnownFolders.GetPath(KnownFolder.Downloads), "Restore from " + GetSelectedArchive()));
			WriteMessage("Download Complete");
			dl_active = false;
		}

		/// <summary>
		/// For each file the zip entry name is source name, "/", then the localized path: Source
		/// "C:\Data" with "\docs\a.txt" gives entry "Data/docs\a.txt" and target Downloads\Restore
		/// from &lt;archive&gt;\Data\docs\a.txt.
		/// </summary>
		async Task<bool> downloadItems(string archive, List<KeyValuePair<string, IndexInformation>> Files)
		{
			var S3Client = new AmazonS3Client(credential.ui, credential.getSecret, RegionEndpoint.USEast1);
			S3BackupItem archive_item = await Form1.GetArchive(archive, settings.DestinationFolder);

			if(archive_item == null) return false;
			var bucketName = credential.repo;
			var objectKey = archive_item.S3_Key;

			GetObjectRequest request = new GetObjectRequest
			{
				BucketName = bucketName,
				Key = objectKey
			};

			foreach(var file in Files)
			{
				var archive_name = GetSelectedArchive();
				var localizedPath = GetLocalizedPath(file);
				var fromLocalPath = localizedPath.TrimStart('\\');
				var source_name = file.Value.Source.Split('\\').Last().Trim('\\');
				fromLocalPath = source_name + "/" + fromLocalPath;
				var todownloadPath = Path.Combine(KnownFolders.GetPath(KnownFolder.Downloads), "Restore from " + archive_name, source_name, localizedPath.Trim('\\'));
				var fi = new FileInfo(todownloadPath);
				// Creates the whole target folder chain before extraction.
				fi.Directory.Create();
				try
				{
					// Every file opens the archive again through a new stream.
					var archive_file = GetFileFromArchiveZip(archive_item, fromLocalPath);
					if(File.Exists(archive_file))
					{
						// File.Move throws if the target already exists; the extracted copy is then
						// deleted, and the catch reports it on the status bar and goes on with the
						// next file.
						try { File.Move(archive_file, todownloadPath); }
						finally { File.Delete(archive_file); }
					}
				}
				catch(Exception e)
				{
					WriteMessage($"Unable to restore {todownloadPath} {e.Message}");
				}
			}
			return true;
		}

		/// <summary>
		/// Returns "Local Index" for the string entry, or the S3 key's last path segment up to its
		/// first dot, so "host/abc.full.zip" gives "abc"; any exception there yields " cloud".
		/// </summary>
		private string GetSelectedArchive()
		{
			var archive_name = "";
			dynamic selecteditem = listBox1.SelectedItem;
			if(selecteditem is string)
			{
				archive_name = (string)selecteditem;
			}
			else
			{
				var s3item = (S3BackupItem)selecteditem.Tag;
				try
				{
					archive_name = s3item.S3_Key.Split('/').Last().Split('.').First();
				}
				catch
				{ archive_name = " cloud"; }
			}
			return archive_name;
		}

		/// <summary>
		/// Walks depth first from the node itself, adding every node whose Tag is an index entry to
		/// the list for its ContainedInArchive; folder and root nodes have no such Tag and are only
		/// descended into.
		/// </summary>
		async Task<bool> getTreeItem(TreeNode node, ConcurrentDictionary<string, List<KeyValuePair<string, IndexInformation>>> ToDownload)
		{
			if(node.Tag != null && node.Tag is KeyValuePair<string, IndexInformation>)
			{
				var file = (KeyValuePair<string, IndexInformation>)node.Tag;
				if(!ToDownload.ContainsKey(file.Value.ContainedInArchive))
				{
					ToDownload.TryAdd(file.Value.ContainedInArchive, new List<KeyValuePair<string, IndexInformation>>());
				}
				ToDownload[file.Value.ContainedInArchive].Add(file);
			}
			foreach(TreeNode child_node in node.Nodes)
			{
				await getTreeItem(child_node, ToDownload);
			}
			return true;
		}

		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void treeView_MouseClick(object sender, MouseEventArgs e)
		{
			if(e.Button == System.Windows.Forms.MouseButtons.Right)
			{
				// GetNodeAt returns null over empty space, which clears the selection, so Download
				// then finds no node and returns.
				treeView1.SelectedNode = treeView1.GetNodeAt(e.Location);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Builds the controls and wires Load, SelectedIndexChanged, the tree MouseClick, and the
		/// Download and Exit clicks to the handlers above.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.listBox1 = new System.Windows.Forms.ListBox();
			this.treeView1 = new System.Windows.Forms.TreeView();
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.downloadToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuStrip1.SuspendLayout();
			this.statusStrip1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.contextMenuStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStrip1
			// 
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(761, 24);
			this.menuStrip1.TabIndex = 0;
			this.menuStrip1.Text = "menuStrip1";
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
			this.fileToolStripMenuItem.Text = "File";
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(92, 22);
			this.exitToolStripMenuItem.Text = "Exit";
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
			this.statusStrip1.Location = new System.Drawing.Point(0, 644);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(761, 22);
			this.statusStrip1.TabIndex = 1;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// toolStripStatusLabel1
			// 
			this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
			this.toolStripStatusLabel1.Size = new System.Drawing.Size(69, 17);
			this.toolStripStatusLabel1.Text = "Connecting";
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 24);
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.listBox1);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.treeView1);
			this.splitContainer1.Size = new System.Drawing.Size(761, 620);
			this.splitContainer1.SplitterDistance = 211;
			this.splitContainer1.TabIndex = 2;
			// 
			// listBox1
			// 
			this.listBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listBox1.FormattingEnabled = true;
			this.listBox1.Location = new System.Drawing.Point(0, 0);
			this.listBox1.Name = "listBox1";
			this.listBox1.Size = new System.Drawing.Size(211, 620);
			this.listBox1.TabIndex = 0;
			this.listBox1.SelectedIndexChanged += new System.EventHandler(this.listBox1_SelectedIndexChanged);
			// 
			// treeView1
			// 
			this.treeView1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.treeView1.Location = new System.Drawing.Point(0, 0);
			this.treeView1.Name = "treeView1";
			this.treeView1.Size = new System.Drawing.Size(546, 620);
			this.treeView1.TabIndex = 0;
			this.treeView1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.treeView_MouseClick);
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.downloadToolStripMenuItem});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new System.Drawing.Size(129, 26);
			// 
			// downloadToolStripMenuItem
			// 
			this.downloadToolStripMenuItem.Name = "downloadToolStripMenuItem";
			this.downloadToolStripMenuItem.Size = new System.Drawing.Size(128, 22);
			this.downloadToolStripMenuItem.Text = "Download";
			this.downloadToolStripMenuItem.Click += new System.EventHandler(this.downloadToolStripMenuItem_Click);
			// 
			// RestoreNavigator
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(761, 666);
			this.Controls.Add(this.splitContainer1);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.menuStrip1);
			this.MainMenuStrip = this.menuStrip1;
			this.Name = "RestoreNavigator";
			this.Text = "RestoreNavigator";
			this.Load += new System.EventHandler(this.RestoreNavigator_Load);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			this.contextMenuStrip1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}

}
