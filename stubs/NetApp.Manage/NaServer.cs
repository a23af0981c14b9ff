// Replacement of NetApp's client SDK (NetApp.Manage), written from its callers: sends an ONTAP API
// request to the filer over HTTP(S) with basic authentication and reads its reply.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace NetApp.Manage
{
    public class NaServer
    {
        public enum SERVER_TYPE { FILER }

        public enum TRANSPORT_TYPE { HTTP, HTTPS }

        public enum AUTH_STYLE { LOGIN }

        private const string ApiPath = "/servlets/netapp.servlets.admin.XMLrequest_filer";
        private static readonly XNamespace AdminNamespace = "http://www.netapp.com/filer/admin";
        private readonly string _host;
        private readonly string _version;
        private string _user;
        private string _password;

        public NaServer(string host, int majorVersion, int minorVersion)
        {
            _host = host;
            _version = majorVersion + "." + minorVersion;
        }

        public SERVER_TYPE ServerType { get; set; }
        public TRANSPORT_TYPE TransportType { get; set; }
        public int Port { get; set; }
        public AUTH_STYLE Style { get; set; }

        /// <summary>
        /// Seconds a call may take.
        /// </summary>
        public int TimeOut { get; set; }

        public void SetAdminUser(string user, string password)
        {
            _user = user;
            _password = password;
        }

        public NaElement InvokeElem(NaElement request)
        {
            var body = new XDocument(new XElement(AdminNamespace + "netapp", new XAttribute("version", _version), request.ToXml()));
            foreach (var element in body.Root.Descendants())
            {
                element.Name = AdminNamespace + element.Name.LocalName;
            }
            var url = $"{(TransportType == TRANSPORT_TYPE.HTTPS ? "https" : "http")}://{_host}:{Port}{ApiPath}";
            var web = (HttpWebRequest)WebRequest.Create(url);
            web.Method = "POST";
            web.ContentType = "text/xml; charset=utf-8";
            web.Timeout = web.ReadWriteTimeout = TimeOut * 1000;
            web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _password));
            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            string reply;
            try
            {
                using (var stream = web.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = web.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    reply = reader.ReadToEnd();
                }
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.Timeout)
            {
                throw new TimeoutException($"No answer from {_host} within {TimeOut} s", e);
            }
            catch (WebException e) when (e.Response is HttpWebResponse http)
            {
                if (http.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new NaAuthException("Authorization failed");
                }
                throw new NaProtocolException($"Server returned HTTP {(int)http.StatusCode} {http.StatusDescription}");
            }
            return ReadResults(reply);
        }

        private static NaElement ReadResults(string reply)
        {
            XElement results;
            try
            {
                results = XDocument.Parse(reply).Root?.Element(AdminNamespace + "results");
            }
            catch (XmlException e)
            {
                throw new NaProtocolException("Unreadable reply: " + e.Message);
            }
            if (results == null)
            {
                throw new NaProtocolException("No results element in the reply");
            }
            if ((string)results.Attribute("status") != "passed")
            {
                throw new NaApiFailedException((string)results.Attribute("reason"));
            }
            return NaElement.FromXml(results);
        }
    }
}
