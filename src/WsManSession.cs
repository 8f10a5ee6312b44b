/*
 * Posts hand-built SOAP envelopes and loads each reply as XML. The caller can first probe the
 * server with Identify and then list WMI object names for a WQL query. Credentials are fixed in
 * the constructor and reused by every authenticated request. Enumeration opens a server-side
 * context with Enumerate, then Pulls from it until a reply marks the end of the sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

// A WinRM client: WS-Management (SOAP 1.2) over HTTP on the server's port 5985.
internal class WsManSession
{
    /// <summary>
    /// Placeholder {0} takes the header and {1} the body; Identify passes an empty header.
    /// </summary>
    private const string Envelope = "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:n=\"http://schemas.xmlsoap.org/ws/2004/09/enumeration\" xmlns:w=\"http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd\" xmlns:wsmid=\"http://schemas.dmtf.org/wbem/wsman/identity/1/wsmanidentity.xsd\"><s:Header>{0}</s:Header><s:Body>{1}</s:Body></s:Envelope>";
    /// <summary>
    /// {0} is the endpoint, {1} the resource URI, {2} an action name appended to the enumeration
    /// namespace and {3} a message GUID; PT60S asks for a 60-second operation timeout.
    /// </summary>
    private const string Header = "<a:To>{0}</a:To><w:ResourceURI s:mustUnderstand=\"true\">{1}</w:ResourceURI><a:ReplyTo><a:Address s:mustUnderstand=\"true\">http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</a:Address></a:ReplyTo><a:Action s:mustUnderstand=\"true\">http://schemas.xmlsoap.org/ws/2004/09/enumeration/{2}</a:Action><w:MaxEnvelopeSize s:mustUnderstand=\"true\">153600</w:MaxEnvelopeSize><a:MessageID>uuid:{3}</a:MessageID><w:OperationTimeout>PT60S</w:OperationTimeout>";
    private string server;
    private ICredentials credentials;

    public WsManSession(string server, string userName, string password)
    {
        this.server = server;
        // An empty user name leaves credentials null, so Send falls back to the process's default
        // credentials.
        if (!string.IsNullOrEmpty(userName))
        {
            string domain = string.Empty;
            if (userName.Contains("\\"))
            {
                domain = userName.Substring(0, userName.IndexOf("\\"));
                userName = userName.Substring(userName.IndexOf("\\") + 1);
            }
            this.credentials = new NetworkCredential(userName, password, domain);
        }
    }

    /// <summary>
    /// Returns true when the server answers. An HTTP 401 becomes an UnauthorizedAccessException
    /// wrapping the WebException, and any other failure is handed back as caught.
    /// </summary>
    public bool TryIdentify(out Exception error, bool authenticated)
    {
        error = null;
        try
        {
            this.Send(string.Format(Envelope, string.Empty, "<wsmid:Identify/>"), this.server, authenticated);
            return true;
        }
        catch (WebException webError)
        {
            HttpWebResponse response = webError.Response as HttpWebResponse;
            if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                error = new UnauthorizedAccessException(webError.Message, webError);
            }
            else
            {
                error = webError;
            }
        }
        catch (Exception otherError)
        {
            error = otherError;
        }
        return false;
    }

    public void EnumerateItems(int maxElements, out List<string> names, string query, string wmiNamespace, string server)
    {
        names = new List<string>();
        string resourceUri = string.Format("http://schemas.microsoft.com/wbem/wsman/1/wmi/{0}/*", wmiNamespace.Replace("\\", "/").ToLower());
        // The query is XML-escaped so that characters such as < or & cannot break the envelope.
        string filter = string.Format("<n:Enumerate><w:Filter Dialect=\"http://schemas.microsoft.com/wbem/wsman/1/WQL\">{0}</w:Filter></n:Enumerate>", System.Security.SecurityElement.Escape(query));
        XmlDocument answer = this.Send(string.Format(Envelope, this.BuildHeader(resourceUri, "Enumerate", server), filter), server, true);
        // Items are collected only from Pull replies, so if the Enumerate reply already marks the
        // end, the list stays empty.
        while (answer.SelectSingleNode("//*[local-name()='EndOfSequence']") == null)
        {
            // Each Pull sends the context from the latest reply; a reply with neither a context
            // nor an end marker makes this line throw.
            string context = answer.SelectSingleNode("//*[local-name()='EnumerationContext']").InnerText;
            string pull = string.Format("<n:Pull><n:EnumerationContext>{0}</n:EnumerationContext><n:MaxElements>{1}</n:MaxElements></n:Pull>", context, maxElements);
            answer = this.Send(string.Format(Envelope, this.BuildHeader(resourceUri, "Pull", server), pull), server, true);
            // Takes the Name child of each returned object; local-name() matches the element
            // whatever its namespace prefix.
            foreach (XmlNode name in answer.SelectNodes("//*[local-name()='Items']/*/*[local-name()='Name']"))
            {
                names.Add(name.InnerText);
            }
        }
    }

    private string BuildHeader(string resourceUri, string action, string server)
    {
        return string.Format(Header, Address(server), resourceUri, action, Guid.NewGuid());
    }

    private static string Address(string server)
    {
        return string.Format("http://{0}:5985/wsman", server);
    }

    private XmlDocument Send(string envelope, string server, bool authenticated)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Address(server));
        request.Method = "POST";
        request.ContentType = "application/soap+xml;charset=UTF-8";
        // This 10-second HTTP timeout is shorter than the 60 seconds the header allows the server.
        request.Timeout = 10000;
        if (!authenticated)
        {
            request.Headers.Add("WSMANIDENTIFY", "unauthenticated");
        }
        else if (this.credentials != null)
        {
            request.Credentials = this.credentials;
        }
        else
        {
            request.UseDefaultCredentials = true;
        }
        byte[] body = Encoding.UTF8.GetBytes(envelope);
        using (Stream stream = request.GetRequestStream())
        {
            stream.Write(body, 0, body.Length);
        }
        // An error status makes GetResponse throw a WebException, which TryIdentify catches and
        // EnumerateItems lets propagate.
        using (WebResponse response = request.GetResponse())
        {
            XmlDocument document = new XmlDocument();
            document.Load(response.GetResponseStream());
            return document;
        }
    }
}
