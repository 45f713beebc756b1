// Stand-in for Microsoft's TFS client and server: the server's data, one XML file.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.Server
{
    /// <summary>
    /// Reads and writes the stand-in server's data: the file named by the setting TFS_STANDIN_DATA,
    /// else tfsserver.xml beside this assembly.
    /// </summary>
    public class ServerData
    {
        private readonly string path;

        internal readonly XDocument Document;

        internal ServerData()
        {
            path = Environment.GetEnvironmentVariable("TFS_STANDIN_DATA")
                ?? Path.Combine(Path.GetDirectoryName(typeof(ServerData).Assembly.Location), "tfsserver.xml");
            Document = XDocument.Load(path);
        }

        /// <summary>
        /// Finds the server at a uri, and the collection that the rest of the uri names, if it names one.
        /// </summary>
        internal XElement FindServer(Uri uri, out string collectionName)
        {
            string text = uri.ToString().TrimEnd('/');
            foreach (XElement server in Document.Root.Elements("server"))
            {
                string serverUri = new Uri((string)server.Attribute("uri")).ToString().TrimEnd('/');
                if (text.Equals(serverUri, StringComparison.OrdinalIgnoreCase))
                {
                    collectionName = null;
                    return server;
                }
                if (text.StartsWith(serverUri + "/", StringComparison.OrdinalIgnoreCase))
                {
                    collectionName = Uri.UnescapeDataString(text.Substring(serverUri.Length + 1));
                    return server;
                }
            }
            collectionName = null;
            return null;
        }

        internal static XElement Child(XElement parent, string name, string nameValue)
        {
            return parent.Elements(name).FirstOrDefault(e => (string)e.Attribute("name") == nameValue);
        }

        internal void Save()
        {
            Document.Save(path);
        }
    }
}
