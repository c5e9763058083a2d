/*
 * Calls the site's lists web service over SOAP through the base protocol. Each method passes its
 * arguments, in the order the service expects, to Invoke or BeginInvoke under its operation name,
 * and returns the first element of the result array as an XmlNode. BeginGetListItems and
 * EndGetListItems split the GetListItems call in two so it can run in the background.
 */
using System;
using System.Xml;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace SharepointExplorer.Sharepoint
{
	/// <summary>
	/// Client of the site's lists web service, _vti_bin/lists.asmx (SOAP 1.1, document/literal).
	/// </summary>
	[WebServiceBinding(Name="ListsSoap", Namespace=Soap)]
	public class Lists : SoapHttpClientProtocol
	{
		/// <summary>
		/// Serves as the binding namespace, the message namespace and the SOAPAction prefix.
		/// </summary>
		const string Soap = "http://schemas.microsoft.com/sharepoint/soap/";

		[SoapDocumentMethod(Soap + "GetListCollection", RequestNamespace=Soap, ResponseNamespace=Soap)]
		public XmlNode GetListCollection()
		{
			return (XmlNode)Invoke("GetListCollection", new object[0])[0];
		}

		// BeginGetListItems finds its SOAP description through this method.
		[SoapDocumentMethod(Soap + "GetListItems", RequestNamespace=Soap, ResponseNamespace=Soap)]
		public XmlNode GetListItems(string listName, string viewName, XmlNode query, XmlNode viewFields, string rowLimit, XmlNode queryOptions)
		{
			return (XmlNode)Invoke("GetListItems", new object[] {listName, viewName, query, viewFields, rowLimit, queryOptions})[0];
		}

		public IAsyncResult BeginGetListItems(string listName, string viewName, XmlNode query, XmlNode viewFields, string rowLimit, XmlNode queryOptions, AsyncCallback callback, object asyncState)
		{
			return BeginInvoke("GetListItems", new object[] {listName, viewName, query, viewFields, rowLimit, queryOptions}, callback, asyncState);
		}

		public XmlNode EndGetListItems(IAsyncResult asyncResult)
		{
			// Faults from the call surface here rather than in BeginGetListItems.
			return (XmlNode)EndInvoke(asyncResult)[0];
		}
	}
}
