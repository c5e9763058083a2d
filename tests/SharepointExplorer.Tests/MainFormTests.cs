/*
 * Drives the main form end to end against a stub site server that is started once, on a free
 * loopback port, over a temporary folder tree. Each test gets a new, shown form and a timer that
 * closes and counts every other open form, so message boxes don't block the run. Go enters the
 * site address and clicks Go, and Select and Wait pump the message loop until the background fetch
 * fills the file list. The tests then check the tree, the list, failure messages, launched
 * programs and the resize layout.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SharepointExplorer.Tests
{
	public class MainFormTests : IDisposable
	{
		static readonly string Root = Path.Combine(Path.GetTempPath(), "SharepointExplorer.Tests"), Site = Path.Combine(Root, "site");
		static readonly int Port = FreePort();
		readonly MainForm form = new MainForm();
		/// <summary>
		/// Ticks on the UI thread whenever messages are pumped, including inside a modal message
		/// box's own loop, which is how it can close one.
		/// </summary>
		readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };
		int messages;

		static MainFormTests()
		{
			if (Directory.Exists(Root)) Directory.Delete(Root, true);
			Directory.CreateDirectory(Path.Combine(Site, "Docs", "R&D"));
			File.WriteAllText(Path.Combine(Site, "Docs", "a b.doc"), "a");
			File.WriteAllText(Path.Combine(Site, "Docs", "c.xls"), "c");
			File.WriteAllText(Path.Combine(Site, "Docs", "R&D", "d.txt"), "d");
			File.WriteAllText(Path.Combine(Site, "Tasks"), "task");
			SharepointStub.Program.Start(Site, Port);
		}

		static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public MainFormTests()
		{
			form.Show();
			// Counts and closes the message boxes that the form shows.
			closer.Tick += delegate
			{
				// ToArray copies the forms first, since closing one changes Application.OpenForms.
				foreach (Form message in Application.OpenForms.Cast<Form>().Where(open => open != form).ToArray())
				{
					messages++;
					message.Close();
				}
			};
			closer.Start();
		}

		public void Dispose()
		{
			closer.Dispose();
			form.Dispose();
		}

		T Find<T>(string name) where T : Control
		{
			// Looks only among the form's direct children.
			return (T)form.Controls[name];
		}

		TreeNodeCollection Go()
		{
			Find<TextBox>("txtSite").Text = "http://localhost:" + Port;
			Find<Button>("btnGo").PerformClick();
			return Find<TreeView>("tvFolders").Nodes;
		}

		// Selects the node and waits for the background fetch to fill the list with these files.
		void Select(TreeNode node, params string[] files)
		{
			Find<TreeView>("tvFolders").SelectedNode = node;
			ListView list = Find<ListView>("lvFiles");
			// SequenceEqual needs the same items in the same order, so stale or extra rows keep it
			// waiting.
			Wait(() => list.Items.Cast<ListViewItem>().Select(item => item.Text).SequenceEqual(files));
		}

		static void Wait(Func<bool> done)
		{
			// Gives up after 20 seconds, and the final assert checks again so that a timeout fails
			// the test.
			for (DateTime end = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < end; Thread.Sleep(10))
				Application.DoEvents();
			Assert.True(done());
		}

		[Fact]
		public void GoListsOnlyDocumentLibraries()
		{
			TreeNode library = Assert.Single(Go().Cast<TreeNode>());
			Assert.Equal("Docs(4)", library.Text);
			Assert.Equal("Docs", library.Tag);
		}

		[Fact]
		public void SelectingANodeShowsItsFilesAndAddsItsSubfoldersOnce()
		{
			TreeNode library = Go()[0];
			Select(library, "a b.doc", "c.xls");
			TreeNode sub = Assert.Single(library.Nodes.Cast<TreeNode>());
			Assert.Equal("Docs/R&D", sub.Tag);
			Select(sub, "d.txt");
			Select(library, "a b.doc", "c.xls");
			// Selecting the library again must not add R&D a second time.
			Assert.Single(library.Nodes);
			// Choosing another node while a fetch is pending cancels that fetch without a message.
			Find<TreeView>("tvFolders").SelectedNode = sub;
			Find<TreeView>("tvFolders").SelectedNode = library;
			Select(sub, "d.txt");
			// A fetch that fails shows its message, and the program goes on.
			Select(library, "a b.doc", "c.xls");
			string folder = Path.Combine(Site, "Docs", "R&D");
			// Moving the folder away makes the fetch for R&D fail, and the folder is put back once
			// the message has been counted.
			Directory.Move(folder, folder + ".gone");
			Find<TreeView>("tvFolders").SelectedNode = sub;
			Wait(() => messages > 0);
			Directory.Move(folder + ".gone", folder);
			Find<TreeView>("tvFolders").SelectedNode = library;
			Select(sub, "d.txt");
			// There is exactly one message in all, so the cancelled fetch and the successful ones
			// showed none.
			Assert.Equal(1, messages);
		}

		[Fact]
		public void DoubleClickOpensDocInWordAndXlsInExcel()
		{
			string recorder = Path.Combine(Root, "recorder"), log = Path.Combine(recorder, "log");
			Directory.CreateDirectory(recorder);
			foreach (string program in new[] { "winword.exe", "excel.exe" })
			{
				// Each script appends its own file name, with the path stripped, and its first
				// argument to the log; chmod and the ':' PATH separator assume a Unix-like host.
				File.WriteAllText(Path.Combine(recorder, program), "#!/bin/sh\necho \"${0##*/} $1\" >> " + log + "\n");
				Process.Start("chmod", "+x " + Path.Combine(recorder, program)).WaitForExit();
			}
			// Putting the recorder first makes these scripts win over any real programs of the
			// same name.
			Environment.SetEnvironmentVariable("PATH", recorder + ":" + Environment.GetEnvironmentVariable("PATH"));
			Select(Go()[0], "a b.doc", "c.xls");
			// The private handler is invoked directly, with one item selected at a time.
			MethodInfo doubleClick = typeof(MainForm).GetMethod("lvFiles_DoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);
			foreach (ListViewItem item in Find<ListView>("lvFiles").Items)
			{
				item.Selected = true;
				doubleClick.Invoke(form, new object[] { form, EventArgs.Empty });
				item.Selected = false;
			}
			Wait(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
			// The two programs run side by side, so their lines may come in either order.
			Assert.Equal(new[] { "excel.exe http://localhost:" + Port + "/Docs/c.xls", "winword.exe http://localhost:" + Port + "/Docs/a b.doc" }, File.ReadAllLines(log).OrderBy(line => line));
		}

		[Fact]
		public void ResizeGivesTheTreeAQuarterAndTheListTheRest()
		{
			form.Size = new Size(800, 600);
			TreeView tree = Find<TreeView>("tvFolders");
			// At 800 pixels wide the tree gets 200, and the list starts 10 pixels to its right.
			Assert.Equal((int)(form.Size.Width * .25), tree.Width);
			Assert.Equal(tree.Right + 10, Find<ListView>("lvFiles").Left);
		}
	}
}
