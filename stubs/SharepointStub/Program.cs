// Stand-in for a SharePoint site: serves a folder on disk as the site's lists web service
// (_vti_bin/lists.asmx, SOAP 1.1) and its files. Each subfolder at the top is a document
// library, each plain file at the top a list of another kind. Arguments: the folder and the port.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace SharepointStub
{
	public static class Program
	{
		const string Soap = "http://schemas.microsoft.com/sharepoint/soap/";

		public static void Main(string[] args)
		{
			Start(args[0], int.Parse(args[1]));
			Console.WriteLine("Serving " + args[0] + " on port " + args[1]);
			Thread.Sleep(Timeout.Infinite);
		}

		public static HttpListener Start(string root, int port)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://+:" + port + "/");
			listener.Start();
			// Each request gets its own thread, so one that a client aborts mid-send holds up no other.
			new Thread(() => { while (listener.IsListening) { HttpListenerContext ctx = listener.GetContext(); ThreadPool.QueueUserWorkItem(state => Handle(root, ctx)); } }) { IsBackground = true }.Start();
			return listener;
		}

		static void Handle(string root, HttpListenerContext ctx)
		{
			string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
			byte[] body = new byte[0];
			try
			{
				if (ctx.Request.HttpMethod == "POST" && path.EndsWith("_vti_bin/lists.asmx"))
				{
					string action = ctx.Request.Headers["SOAPAction"].Trim('"');
					action = action.Substring(action.LastIndexOf('/') + 1);
					XmlDocument request = new XmlDocument();
					request.Load(ctx.Request.InputStream);
					// Any action other than GetListCollection is answered as GetListItems, whereas
					// SharePoint rejects an unknown action with a SOAP fault.
					string result = action == "GetListCollection" ? ListCollection(root) : ListItems(root, request);
					body = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" + action + "Response xmlns=\"" + Soap + "\"><" + action + "Result>" + result + "</" + action + "Result></" + action + "Response></soap:Body></soap:Envelope>");
					ctx.Response.ContentType = "text/xml; charset=utf-8";
				}
				else if (File.Exists(Path.Combine(root, path)))
					body = File.ReadAllBytes(Path.Combine(root, path));
				else
					ctx.Response.StatusCode = 404;
			}
			catch (Exception ex)
			{
				// Errors come back as plain text rather than as a SOAP fault.
				ctx.Response.StatusCode = 500;
				body = Encoding.UTF8.GetBytes(ex.Message);
			}
			ctx.Response.OutputStream.Write(body, 0, body.Length);
			ctx.Response.Close();
		}

		static string ListCollection(string root)
		{
			StringBuilder lists = new StringBuilder("<Lists xmlns=\"" + Soap + "\">");
			foreach (string dir in Directory.GetDirectories(root))
				lists.Append(List(dir, 101, Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Length));
			foreach (string file in Directory.GetFiles(root))
				lists.Append(List(file, 100, File.ReadAllLines(file).Length));
			return lists + "</Lists>";
		}

		static string List(string path, int template, int count)
		{
			return "<List Title=\"" + SecurityElement.Escape(Path.GetFileName(path)) + "\" ServerTemplate=\"" + template + "\" ItemCount=\"" + count + "\" />";
		}

		// Answers the direct children of the Folder in the query options, else of the library's root.
		static string ListItems(string root, XmlDocument request)
		{
			string folder = Value(request, "Folder");
			string dir = folder == null ? Value(request, "listName") : folder.Trim('/');
			// Only Folder, listName and rowLimit are read, and the CAML query, view and fields are
			// ignored. A missing rowLimit throws here instead of falling back to the view's limit.
			string[] entries = Directory.GetFileSystemEntries(Path.Combine(root, dir)).OrderBy(e => e).Take(int.Parse(Value(request, "rowLimit"))).ToArray();
			StringBuilder rows = new StringBuilder();
			for (int i = 0; i < entries.Length; i++)
			{
				string name = SecurityElement.Escape(Path.GetFileName(entries[i]));
				// The ID before ";#" is the entry's position in the sorted listing, not a stable
				// item ID as in SharePoint.
				rows.Append("<z:row ows_FSObjType=\"" + (i + 1) + ";#" + (Directory.Exists(entries[i]) ? 1 : 0) + "\" ows_LinkFilename=\"" + name + "\" ows_FileRef=\"" + (i + 1) + ";#" + SecurityElement.Escape(dir) + "/" + name + "\" />");
			}
			return "<listitems xmlns:s=\"uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882\" xmlns:dt=\"uuid:C2F41010-65B3-11d1-A29F-00AA00C14882\" xmlns:rs=\"urn:schemas-microsoft-com:rowset\" xmlns:z=\"#RowsetSchema\"><rs:data ItemCount=\"" + entries.Length + "\">" + rows + "</rs:data></listitems>";
		}

		static string Value(XmlDocument request, string name)
		{
			XmlNode node = request.SelectSingleNode("//*[local-name()='" + name + "']");
			return node == null ? null : node.InnerText;
		}
	}
}
