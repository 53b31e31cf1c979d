using ConnectionExpert.Server.Framework.Licensing;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;

namespace ConnectionExpert.Server.Components.LAN
{
    /// <summary>
    /// Base class for LxiResourceInfo and LxiIdentity.
    /// Provides common functionality for retrieving and 
    /// processing XML files from LXI instruments.
    /// </summary>
    public class LxiXmlBase
    {
        private const string GeneratedNamespacePrefix = "lxi";

        protected const int MAX_REQUEST_TIMEOUT = 60000;
        protected const int DEFAULT_REQUEST_TIMEOUT = 4000;

        protected XmlNode _rootNode;
        protected XmlNamespaceManager _namespaceManager;

        /// <summary>
        /// Create the url request string, i.e. "http://.../lxi/identification"
        /// </summary>
        /// <param name="path"></param>
        /// <param name="relativePath"></param>
        /// <returns></returns>
        public static string MakeInfoUrl(string path, string relativePath)
        {
            string urlString;

            urlString = InstrumentWebOperations.FormCannonicalHttpUrl(path);
            if (urlString.IndexOf(relativePath, 0, StringComparison.InvariantCultureIgnoreCase) <= 0)
            {
                urlString = urlString + relativePath;
            }
            return (urlString);
        }

        /// <summary>
        /// Fetch the xml file over https and http.
        /// Returns the content as a string.
        /// </summary>
        /// <param name="path"></param>
        protected string FetchXmlFile(string path, int timeout)
        {
            try
            {
                Task<string> httpsTask = Task.Run(() => this.HttpsGet(path, timeout));
                Task<string> httpTask = Task.Run(() => this.HttpGet(path, timeout));

                // Wait for https task is completed
                string httpsResult = httpsTask.Result;

                // If https returned nothing, wait for http task
                return string.IsNullOrEmpty(httpsResult) ? httpTask.Result : httpsResult;
            }
            catch (Exception)
            {
            }

            return ("");
        }

        /// <summary>
        /// Request with https first
        /// </summary>
        /// <param name="path"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private string HttpsGet(string path, int timeout)
        {
            if (path.StartsWith("http:", StringComparison.InvariantCultureIgnoreCase))
            {
                path = "https:" + path.Substring("http:".Length);
            }

            return this.ConnectAndGet(path, timeout);
        }

        /// <summary>
        /// Request with http
        /// </summary>
        /// <param name="path"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private string HttpGet(string path, int timeout)
        {
            if (path.StartsWith("https:", StringComparison.InvariantCultureIgnoreCase))
            {
                path = "http:" + path.Substring("https:".Length);
            }

            return this.ConnectAndGet(path, timeout);
        }

        /// <summary>
        /// Connect to instrument and get the content
        /// </summary>
        /// <param name="path"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private string ConnectAndGet(string path, int timeout)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            StreamReader readStream = null;
            string xmlString = string.Empty;

            try
            {
                request = (HttpWebRequest)WebRequest.Create(path);

                if (path.StartsWith("https:", StringComparison.InvariantCultureIgnoreCase))
                {
                    request.ServerCertificateValidationCallback += (s, cert, chain, sslPolicyErrors) => { return true; };
                }

                request.AllowAutoRedirect = true;
                request.MaximumAutomaticRedirections = 4;
                request.Timeout = timeout;
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);

                response = (HttpWebResponse)request.GetResponse();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    readStream = new StreamReader(response.GetResponseStream());
                    xmlString = readStream.ReadToEnd();
                }

                if (xmlString.Length == 0)
                {
                    if (File.Exists(path))
                    {
                        using (StreamReader sr = File.OpenText(path))
                        {
                            xmlString = sr.ReadToEnd();
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (XmlException)
            {
                return null;
            }
            catch (WebException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (readStream != null)
                {
                    readStream.Close();
                }

                if (response != null)
                {
                    response.Close();
                }

                request = null;
            }
            return (xmlString);
        }

        /// <summary>
        /// Get the node with the given name.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="element"></param>
        /// <returns></returns>
        protected XmlNode GetNode(XmlNode parent, string element)
        {
            if (parent == null || element == null)
            {
                return null;
            }

            if (_namespaceManager != null)
            {
                string queryString = _xmlPrefix + element;
                return (parent.SelectSingleNode(queryString, _namespaceManager));
            }
            else
            {
                return parent.SelectSingleNode(element);
            }
        }

        /// <summary>
        /// Process the xml file. In many cases an index choice could potentially hold these namespaces.
        /// Work out which namespace is present so as to be able to look up specific children.
        /// </summary>
        /// <param name="doc"></param>
        protected void SetNamespaceManager(XmlDocument doc)
        {
            if (doc.DocumentElement != null && doc.DocumentElement.NamespaceURI.Length > 0)
            {
                try
                {
                    _namespaceManager = new XmlNamespaceManager(doc.NameTable);
                    _namespaceManager.AddNamespace(string.Empty, doc.DocumentElement.NamespaceURI);
                    _namespaceManager.AddNamespace(GeneratedNamespacePrefix, doc.DocumentElement.NamespaceURI);
                    _xmlPrefix = GeneratedNamespacePrefix + ":";
                }
                catch (ArgumentNullException)
                {
                }
                catch (ArgumentException)
                {
                }
            }
        }

        /// <summary>
        /// Load the xml string and set the root node.
        /// </summary>
        /// <param name="xmlString"></param>
        protected void ProcessXml(string xmlString)
        {
            XmlDocument doc = null;

            try
            {
                doc = new XmlDocument();
                doc.LoadXml(xmlString);
                SetNamespaceManager(doc);
                _rootNode = doc.DocumentElement;
            }
            catch (Exception)
            {
            }
        }

        protected string _xmlPrefix = string.Empty;
    }
}
