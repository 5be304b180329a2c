/*
 * Parses an XML request whose root is Request and whose first child names the command, and keeps
 * that child as the node under which request properties are looked up by XPath. The same call
 * reads a second XML document of session settings into the read-only properties. Replies are built
 * by ReplyStart, then ReplyProperty or ReplyText, then ReplyEnd, which share one writer and
 * produce a Reply element holding HRESULT, STATUS and a command element. IsRequestError must run
 * first, because the property lookups use the node it sets.
 */
using System;
using System.Xml;
using System.Text;
using System.IO;

namespace Microsoft.ProjectServer.Extension
{
	public class Extender
	{
		/// <summary>
		/// Values written to the Handled argument by IsRequestError and ReplyUnknownRequestError.
		/// </summary>
		public const int REQUEST_NOT_HANDLED = 0;
		public const int REQUEST_HANDLED = 1;

		/// <summary>
		/// Status codes written into the STATUS element of a reply.
		/// </summary>
		public const int STATUS_OK = 0;
		public const int STATUS_UNKNOWN_REQUEST = 10001;
		public const int STATUS_INVALID_REQUEST = 10002;

		private string command;
		private string sUserName;
		private long lUserID;
		private string sUserGUID;
		private string sPDSConnect;
		private string sBasePath;
		private long lDatabaseType;
		private string sSOAPRequestCookie;

		private XmlDocument requestDoc;

		private string errorMessage;
		private int errorNumber;
		private int status;

		private XmlNode propertyRootNode;

		/// <summary>
		/// When Text starts with a CDATA opening, strips its 9 characters and the last 3
		/// characters: "&lt;![CDATA[ab]]&gt;" gives "ab". Any other text is returned unchanged.
		/// </summary>
		public string UnwrapCdata(string Text)
		{
			if(Text.StartsWith("<![CDATA["))
				return Text.Substring(9,Text.Length-12);

			return Text;
		}

		public string WrapCdata(string Text)
		{
			return "<![CDATA["+Text+"]]>";
	    }

		private StringBuilder builder = null;
		private StringWriter writer = null;
		private XmlTextWriter xmlWriter = null;

		public Extender()
		{
		}

		/// <summary>
		/// This setter, like those of the next six properties, discards its value; these settings
		/// are filled only by IsRequestError.
		/// </summary>
		public string Command
		{
			get
			{
				return command;
			}
			set
			{
			}
		}

		public string UserName
		{
			get
			{
				return sUserName;
			}
			set
			{
			}
		}

		public long UserID
		{
			get
			{
				return lUserID;
			}
			set
			{
			}
		}

		public string UserGUID
		{
			get
			{
				return sUserGUID;
			}
			set
			{
			}
		}

		public string PDSConnect
		{
			get
			{
				return sPDSConnect;
			}
			set
			{
			}
		}

		public string BasePath
		{
			get
			{
				return sBasePath;
			}
			set
			{
			}
		}

		public long DatabaseType
		{
			get
			{
				return lDatabaseType;
			}
			set
			{
			}
		}

		public string SOAPRequestCookie
		{
			get
			{
				return sSOAPRequestCookie;
			}
			set
			{
			}
		}

		public string ErrorMessage
		{
			get
			{
				return errorMessage;
			}
			set
			{
				errorMessage = value;
			}
		}

		public int ErrorNumber
		{
			get
			{
				return errorNumber;
			}
			set
			{
				errorNumber = value;
			}
		}

		public int Status
		{
			get
			{
				return status;
			}
			set
			{
				status = value;
			}
		}

		public XmlNode RawParamsNode
		{
			get
			{
				return propertyRootNode;
			}
		}

		public bool IsRequestProperty(string Name)
		{
			return (propertyRootNode.SelectSingleNode(Name) != null);
		}

		/// <summary>
		/// Index is 1-based: the result is true only when it lies between 1 and the number of nodes
		/// matching Name.
		/// </summary>
		public bool IsRequestProperty(string Name,int Index)
		{
			if(Index < 1)
				return false;

			if(Index > RequestPropertyCount(Name))
				return false;

			return true;
		}

		/// <summary>
		/// Name is an XPath relative to the command node. InnerXml keeps any child markup, and a
		/// missing node gives the same "" as an empty one.
		/// </summary>
		public string RequestProperty(string Name)
		{
			XmlNode Node = propertyRootNode.SelectSingleNode(Name);

			if(Node == null)
				return "";

			return Node.InnerXml;
		}

		/// <summary>
		/// Returns the Index-th match counting from 1, or "" when Index is below 1 or past the last
		/// match.
		/// </summary>
		public string RequestProperty(string Name,int Index)
		{
			if(Index < 1)
				return "";

			int Current = 1;
			XmlNodeList Nodes = propertyRootNode.SelectNodes(Name);

			foreach(XmlNode Node in Nodes)
			{
				if(Current == Index)
				{
					return Node.InnerXml;
				}

				Current++;
			}

			return "";
		}

		public int RequestPropertyCount(string Name)
		{
			return propertyRootNode.SelectNodes(Name).Count;
		}

		/// <summary>
		/// Works like the indexed overload but returns the value of one attribute of the matching
		/// node.
		/// </summary>
		public string RequestProperty(string Name,int Index,string Attribute)
		{
			if(Index < 1)
				return "";

			int Current = 1;
			XmlNodeList Nodes = propertyRootNode.SelectNodes(Name);

			foreach(XmlNode Node in Nodes)
			{
				if(Current == Index)
				{
					return Node.Attributes[Attribute].Value;
				}

				Current++;
			}

			return "";
		}

		/// <summary>
		/// Returns true with errorMessage set when the request cannot be used, leaving Handled as
		/// not handled. On success it sets the command and property node, sets Handled, loads the
		/// settings document and returns false.
		/// </summary>
		public bool IsRequestError(string Xml,string XmlPDSInfoEx,ref short Handled)
		{
			Handled = REQUEST_NOT_HANDLED;

			if(Xml.Length == 0)
			{
				errorMessage = "Request string is empty";
				return true;
			}

			requestDoc = new XmlDocument();
			// A null resolver keeps external DTDs and entities from being fetched while loading.
			requestDoc.XmlResolver = null;
			requestDoc.PreserveWhitespace = false;

			try
			{
				requestDoc.LoadXml(Xml);
			}
			catch(XmlException eXML)
			{
				errorMessage = "XML parse errorMessage : "+eXML.Message;
				return true;
			}

			// FirstChild must be the Request element itself, so an XML declaration or comment
			// before it ends in the not-correctly-formed error.
			XmlNode root = requestDoc.FirstChild;

			if(root == null)
			{
				errorMessage = "Root node not found";
				return true;
			}

			if(root.NodeType != XmlNodeType.Element)
			{
				errorMessage = "XML not correctly formed";
				return true;
			}

			if(root.Name != "Request")
			{
				errorMessage = "Request not specified";
				return true;
			}

			// The command is whatever node comes first under Request; if that is text, its name is
			// #text.
			XmlNode method = root.FirstChild;

			if(method == null)
			{
				errorMessage = "Extender method not specified";
				return true;
			}

			command = method.Name;

			if(command.Length == 0)
			{
				errorMessage = "Command is empty";
				return true;
			}

			propertyRootNode = method;

			// Handled is set before the settings document is read, and a parse or number error
			// there is not caught here, so it propagates to the caller.
			Handled = REQUEST_HANDLED;

			XmlDocument pdsInfoDoc = new XmlDocument();
			pdsInfoDoc.XmlResolver = null;
			pdsInfoDoc.PreserveWhitespace = true;
			pdsInfoDoc.LoadXml(XmlPDSInfoEx);

			XmlElement config = pdsInfoDoc.DocumentElement;

			// Child names are matched exactly and unknown names are skipped. Because whitespace is
			// preserved, whitespace nodes also reach the switch and are skipped. UserID and DBType
			// are parsed as base-10 numbers.
			foreach(XmlNode Child in config.ChildNodes)
			{
				string Name  = Child.Name;
				string Value = Child.InnerText;

				switch(Name)
				{
				case "UserName":
					sUserName = Value;
					break;
				case "UserGUID":
					sUserGUID = Value;
					break;
				case "UserID":
					lUserID = Convert.ToInt64(Value,10);
					break;
				case "PDSConnect":
					sPDSConnect = Value;
					break;
				case "BasePath":
					sBasePath = Value;
					break;
				case "DBType":
					lDatabaseType = Convert.ToInt64(Value,10);
					break;
				case "SOAPRequestCookie":
					sSOAPRequestCookie = Value;
					break;
				}
			}

			return false;
		}

		/// <summary>
		/// Stores the values for the parameterless ReplyError without writing anything.
		/// </summary>
		public void ReplyErrorMessageNumber(int Status,string ErrorMessage,int ErrorNumber)
		{
			status = Status;
			errorMessage = ErrorMessage;
			errorNumber = ErrorNumber;
		}

		public string ReplyError()
		{
			return ReplyError(status,errorMessage,errorNumber);
		}

		public string ReplyError(int Status)
		{
			ReplyStart(Status);
			ReplyProperty("Error",errorMessage);
			return ReplyEnd();
		}

		public string ReplyError(int Status,string Message)
		{
			ReplyStart(Status);
			ReplyProperty("Error",Message);
			return ReplyEnd();
		}

		/// <summary>
		/// The number is appended in parentheses: "Timeout" with 5 gives "Timeout (5)".
		/// </summary>
		public string ReplyError(int Status,string Message,int Number)
		{
			ReplyStart(Status);
			ReplyProperty("Error",Message+" ("+Number.ToString()+")");
			return ReplyEnd();
		}

		public string ReplyInvalidRequestError()
		{
			return ReplyError(STATUS_INVALID_REQUEST,errorMessage);
		}

		/// <summary>
		/// Also resets Handled to not handled and replies with status 10001.
		/// </summary>
		public string ReplyUnknownRequestError(ref short Handled)
		{
			Handled = REQUEST_NOT_HANDLED;
			errorMessage = "Unknown request";
			return ReplyError(STATUS_UNKNOWN_REQUEST);
		}

		/// <summary>
		/// Each call replaces the writer, so only one reply can be built at a time; before a command
		/// name is known (an invalid request) the reply has no command element.
		/// </summary>
		public void ReplyStart(int Status)
		{
			builder = new StringBuilder();
			writer = new StringWriter(builder);
			xmlWriter  = new XmlTextWriter(writer);

			xmlWriter.WriteStartElement("Reply");
			// HRESULT is written as "0" whatever the status, including in error replies.
			xmlWriter.WriteElementString("HRESULT","0");
			xmlWriter.WriteElementString("STATUS",Status.ToString());
			if(command != null)
				xmlWriter.WriteStartElement(command);
		}

		public void ReplyStart()
		{
			ReplyStart(STATUS_OK);
		}

		public string ReplyEnd()
		{
			// Closes the command element, if any, then Reply.
			if(command != null)
				xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();
			xmlWriter.Close();
			writer.Close();

			return builder.ToString();
		}

		/// <summary>
		/// Written without escaping, so Text must already be well-formed XML; ReplyProperty escapes
		/// its text instead.
		/// </summary>
		public void ReplyText(string Text)
		{
			xmlWriter.WriteRaw(Text);
		}

		public void ReplyProperty(string Name,string Text)
		{
			xmlWriter.WriteElementString(Name,Text);
		}

		/// <summary>
		/// For a command Cmd this gives
		/// &lt;Reply&gt;&lt;HRESULT&gt;0&lt;/HRESULT&gt;&lt;STATUS&gt;0&lt;/STATUS&gt;&lt;Cmd&gt;Text&lt;/Cmd&gt;&lt;/Reply&gt;.
		/// </summary>
		public string Reply(string Text)
		{
			ReplyStart(STATUS_OK);
			ReplyText(Text);
			return ReplyEnd();
		}

		public string Reply()
		{
			ReplyStart(STATUS_OK);
			return ReplyEnd();
		}
	}
}
