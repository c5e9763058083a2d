/*
 * A Windows Forms browser for folders and files that sit under a site's list web service. Go
 * records the typed site, rebuilds the service proxy and fills the tree with the lists whose
 * ServerTemplate attribute is 101. Selecting a tree node starts an asynchronous item query.
 * GotListItems completes it and hands the result to endPopulateSubNodes on the UI thread, which
 * adds subfolders to the tree and lists files on the right. _Site, _ListService and _Result are
 * shared across these handlers, and double-clicking a file opens it by a URL built from _Site.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using System.Web.Services.Protocols;
using System.Diagnostics;
using System.Net;

namespace SharepointExplorer
{
	/// <summary>
	/// Summary description for MainForm.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblSite;
		private System.Windows.Forms.TextBox txtSite;
		private System.Windows.Forms.Button btnGo;
		private System.Windows.Forms.TreeView tvFolders;
		private System.Windows.Forms.ListView lvFiles;
		private System.Windows.Forms.ColumnHeader clmName;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lblSite = new System.Windows.Forms.Label();
			this.txtSite = new System.Windows.Forms.TextBox();
			this.btnGo = new System.Windows.Forms.Button();
			this.tvFolders = new System.Windows.Forms.TreeView();
			this.lvFiles = new System.Windows.Forms.ListView();
			this.clmName = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// lblSite
			// 
			this.lblSite.Location = new System.Drawing.Point(8, 17);
			this.lblSite.Name = "lblSite";
			this.lblSite.Size = new System.Drawing.Size(32, 20);
			this.lblSite.TabIndex = 0;
			this.lblSite.Text = "Site:";
			// 
			// txtSite
			// 
			this.txtSite.Location = new System.Drawing.Point(40, 15);
			this.txtSite.Name = "txtSite";
			this.txtSite.Size = new System.Drawing.Size(300, 20);
			this.txtSite.TabIndex = 1;
			this.txtSite.Text = "";
			// 
			// btnGo
			// 
			this.btnGo.Location = new System.Drawing.Point(340, 13);
			this.btnGo.Name = "btnGo";
			this.btnGo.Size = new System.Drawing.Size(40, 25);
			this.btnGo.TabIndex = 2;
			this.btnGo.Text = "Go";
			this.btnGo.Click += new System.EventHandler(this.btnGo_Click);
			// 
			// tvFolders
			// 
			this.tvFolders.ImageIndex = -1;
			this.tvFolders.Location = new System.Drawing.Point(10, 50);
			this.tvFolders.Name = "tvFolders";
			this.tvFolders.SelectedImageIndex = -1;
			this.tvFolders.Size = new System.Drawing.Size(100, 320);
			this.tvFolders.TabIndex = 3;
			this.tvFolders.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvFolders_AfterSelect);
			// 
			// lvFiles
			// 
			this.lvFiles.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					  this.clmName});
			this.lvFiles.Location = new System.Drawing.Point(120, 48);
			this.lvFiles.Name = "lvFiles";
			this.lvFiles.Size = new System.Drawing.Size(260, 320);
			this.lvFiles.TabIndex = 4;
			this.lvFiles.View = System.Windows.Forms.View.Details;
			this.lvFiles.DoubleClick += new System.EventHandler(this.lvFiles_DoubleClick);
			// 
			// clmName
			// 
			this.clmName.Text = "Name";
			this.clmName.Width = 370;
			// 
			// MainForm
			// 
			this.AcceptButton = this.btnGo;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(392, 373);
			this.Controls.Add(this.lvFiles);
			this.Controls.Add(this.tvFolders);
			this.Controls.Add(this.btnGo);
			this.Controls.Add(this.txtSite);
			this.Controls.Add(this.lblSite);
			this.Name = "MainForm";
			this.Text = "Sharepoint Explorer";
			this.Resize += new System.EventHandler(this.MainForm_Resize);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}

		#region Explorer Functions
		/// <summary>
		/// Signature used to marshal endPopulateSubNodes onto the UI thread through BeginInvoke.
		/// </summary>
		private delegate void RefreshNodes(TreeNode tn, XmlNode items);
		private void btnGo_Click(object sender, System.EventArgs e)
		{
			try  
			{

			
				tvFolders.Nodes.Clear();
				lvFiles.Items.Clear();
				// _Site must be set before initListService, which builds the service URL from it.
				_Site = txtSite.Text;
				initListService();
				XmlNode doc = ListService.GetListCollection();
				string xpath = "//*[@ServerTemplate='101']";
				XmlNodeList listCollection = doc.SelectNodes(xpath);
				foreach(XmlNode node in listCollection)
				{
					//Add to a treenode
					TreeNode tn = new TreeNode(node.Attributes["Title"].Value + "(" + node.Attributes["ItemCount"].Value + ")");
					// The tag keeps the bare title without the item count, because the list query
					// needs the title alone.
					tn.Tag = node.Attributes["Title"].Value;
					tvFolders.Nodes.Add(tn);
				}
			}
			catch(Exception ex)
			{
				MessageBox.Show(this,ex.Message);
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
			}
		}
		
		private void tvFolders_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			try
			{
				// Nodes without a tag have no list or folder to query, so they are ignored.
				if (e.Node.Tag == null)
				{
					return;
				}

				startPopulateSubNodes(e.Node);
			}
			catch(Exception ex)
			{
				MessageBox.Show(this,ex.Message);
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
			}
		}

		private void startPopulateSubNodes(TreeNode tn)
		{
			try
			{
				// Only one request is kept in flight, so a pending one is aborted before a new one
				// starts. Its callback then sees a cancelled request and stays silent.
				if (_Result != null && !_Result.IsCompleted)
				{
					_Result.Abort();
				}

				XmlDocument xmlDoc = null;
				// Root nodes query the whole list. Subfolder nodes add a Folder query option built
				// from their escaped tag, which holds the folder path.
				if (tn.Parent != null)
				{
					xmlDoc = new XmlDocument();
					xmlDoc.LoadXml("<QueryOptions>" +
						"	<Folder>/" + System.Security.SecurityElement.Escape(tn.Tag.ToString()) + "</Folder></QueryOptions>");
				}

				// The list name always comes from the root node's tag. The tree node rides along
				// as async state so the callback knows where to put the results. At most 500 rows
				// are requested.
				_Result = ListService.BeginGetListItems(getDocumentLibraryNode(tn).Tag.ToString(), null, null, null, "500", xmlDoc, new AsyncCallback(GotListItems),tn) as WebClientAsyncResult;
			}
			catch(Exception ex)
			{
				MessageBox.Show(this,ex.Message);
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
			}
		}

		private void endPopulateSubNodes(TreeNode tn, XmlNode items)
		{
			//Build Namespace Manager
			XmlNamespaceManager nsMgr = new XmlNamespaceManager(items.OwnerDocument.NameTable);
			nsMgr.AddNamespace("s","uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882");
			nsMgr.AddNamespace("dt", "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882");
			nsMgr.AddNamespace("rs","urn:schemas-microsoft-com:rowset");
			nsMgr.AddNamespace("z","#RowsetSchema");

			//Add folders to the treeview
			XmlNodeList folders = items.SelectNodes("//z:row",nsMgr);
			// Folders are added only on the first load of a node, so selecting it again does not
			// duplicate them. The file list is rebuilt every time.
			bool addFolders = tn.Nodes.Count <= 0 ? true : false;

			lvFiles.Items.Clear();
			foreach(XmlNode folder in folders)
			{
				if (folder.Attributes["ows_FSObjType"].Value.EndsWith("1") && addFolders)
				{
					TreeNode tnSub = new TreeNode(folder.Attributes["ows_LinkFilename"].Value);
					// The tag keeps the text after ";#". For example "7;#Docs/Reports" becomes
					// "Docs/Reports", which is later used as a folder path or a URL path.
					tnSub.Tag = folder.Attributes["ows_FileRef"].Value.Substring(folder.Attributes["ows_FileRef"].Value.IndexOf(";#") + 2);
					tn.Nodes.Add(tnSub);
				}
				else if (folder.Attributes["ows_FSObjType"].Value.EndsWith("0"))
				{
					ListViewItem lvItem = new ListViewItem(folder.Attributes["ows_LinkFilename"].Value);
					lvItem.Tag = folder.Attributes["ows_FileRef"].Value.Substring(folder.Attributes["ows_FileRef"].Value.IndexOf(";#") + 2);
					lvFiles.Items.Add(lvItem);
				}
			}
		}

		/// <summary>
		/// Async callback that may run off the UI thread. Every control update is therefore posted
		/// with BeginInvoke.
		/// </summary>
		private void GotListItems(IAsyncResult result)
		{
			TreeNode tn = result.AsyncState as TreeNode;

			try
			{
				XmlNode items = ListService.EndGetListItems(result);
				BeginInvoke(new RefreshNodes(endPopulateSubNodes),new object[] {tn,items});
			}
			catch(Exception ex)
			{
				// A request aborted for a newer selection ends quietly; other failures are shown.
				if (!(ex is WebException && ((WebException)ex).Status == WebExceptionStatus.RequestCanceled))
				{
					BeginInvoke(new MethodInvoker(delegate { MessageBox.Show(this,ex.Message); }));
				}
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
			}
		}

		/// <summary>
		/// Walks the parent links up to the root, whose tag is the list title.
		/// </summary>
		private TreeNode getDocumentLibraryNode(TreeNode tn)
		{
			if (tn.Parent == null)
			{
				return tn;
			}	
			return getDocumentLibraryNode(tn.Parent);
		}
		#endregion

		private void MainForm_Resize(object sender, System.EventArgs e)
		{
			// For example, at a width of 600 the text box gets 500 and the tree gets 150. The list
			// view then starts at 170 and is 410 wide.
			txtSite.Width = Size.Width - 100;
			btnGo.Location = new System.Drawing.Point(txtSite.Location.X + txtSite.Size.Width,btnGo.Location.Y);

			tvFolders.Width = (int)(this.Size.Width * .25);
			tvFolders.Height = Size.Height - 80;

			lvFiles.Location = new System.Drawing.Point(tvFolders.Location.X + tvFolders.Size.Width + 10, lvFiles.Location.Y);
			lvFiles.Width = Size.Width - 20 - lvFiles.Location.X;
			lvFiles.Height = Size.Height - 80;
		}

		private void lvFiles_DoubleClick(object sender, System.EventArgs e)
		{
            
            //determine the appurl from the site uri
			Uri siteUri = new Uri(_Site);

			// The file tag is relative to the host, so the link is rebuilt from the site's scheme,
			// host and port, and quoted for paths with spaces.
			string fileurl = "\"" + siteUri.GetLeftPart(UriPartial.Authority) + "/" + lvFiles.SelectedItems[0].Tag + "\"";
			// .doc and .xls files go to their named programs. Any other file is handed to the
			// shell's default handler.
			if (lvFiles.SelectedItems[0].Text.EndsWith(".doc"))
				Process.Start("winword.exe",fileurl);
			else if (lvFiles.SelectedItems[0].Text.EndsWith(".xls"))
				Process.Start("excel.exe",fileurl);
			else
				Process.Start(fileurl);
		}


		#region List Service
		protected Sharepoint.Lists ListService
		{
			get
			{
				try
				{
					// The proxy is built lazily only once a site has been entered.
					if (_ListService == null && _Site.Length > 0)
					{
						initListService();
					}
					return _ListService;
				}
				catch
				{
					// A failed build clears the proxy, so the next access tries again, and the
					// error is rethrown.
					ListService = null;
					throw;
				}
			}
			set
			{
				_ListService = value;
			}
		}

		private void initListService()
		{
			_ListService = new Sharepoint.Lists();
			_ListService.Url = _Site + "/_vti_bin/lists.asmx";
			_ListService.Credentials = System.Net.CredentialCache.DefaultCredentials;
		}
		#endregion
		//Private Attributes
		private Sharepoint.Lists _ListService;
		/// <summary>
		/// The pending item request, kept so the next selection can abort it.
		/// </summary>
		private WebClientAsyncResult _Result;
		private string _Site;
	}
}
