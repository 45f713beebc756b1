// Stand-in for Microsoft's TFS client and server: connecting, logging in and the catalog of collections and projects.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.TeamFoundation.Server;

namespace Microsoft.TeamFoundation
{
    /// <summary>
    /// The server, or the collection, that a uri names is not there.
    /// </summary>
    public class TeamFoundationServiceUnavailableException : Exception
    {
        public TeamFoundationServiceUnavailableException(string message) : base(message) { }
    }

    /// <summary>
    /// The server does not know the user name and password.
    /// </summary>
    public class TeamFoundationServerUnauthorizedException : Exception
    {
        public TeamFoundationServerUnauthorizedException(string message) : base(message) { }
    }
}

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>
    /// A connection to a server or to one of its project collections.
    /// </summary>
    public abstract class TfsConnection
    {
        private readonly Uri uri;
        private readonly ICredentials credentials;
        private readonly bool isCollection;

        internal ServerData Data;
        internal XElement Element;

        protected TfsConnection(Uri uri, ICredentials credentials, bool isCollection)
        {
            this.uri = uri;
            this.credentials = credentials;
            this.isCollection = isCollection;
        }

        public bool HasAuthenticated { get; private set; }

        public TeamFoundationIdentity AuthorizedIdentity { get; private set; }

        public CatalogNode CatalogNode
        {
            get { return new CatalogNode(Element); }
        }

        /// <summary>
        /// Reads the server's data afresh and logs in.
        /// </summary>
        public void Authenticate()
        {
            Data = new ServerData();
            string collectionName;
            XElement server = Data.FindServer(uri, out collectionName);
            Element = server;
            if (server != null && isCollection)
            {
                Element = collectionName == null ? null : ServerData.Child(server, "collection", collectionName);
            }
            if (Element == null)
            {
                throw new TeamFoundationServiceUnavailableException("The server " + uri + " could not be reached.");
            }

            NetworkCredential login = credentials.GetCredential(uri, "Basic");
            XElement user = server.Elements("user").FirstOrDefault(u =>
                login != null && (string)u.Attribute("name") == login.UserName && (string)u.Attribute("password") == login.Password);
            if (user == null)
            {
                throw new TeamFoundationServerUnauthorizedException("You are not authorized to access " + uri + ".");
            }
            AuthorizedIdentity = new TeamFoundationIdentity((string)user.Attribute("displayName"));
            HasAuthenticated = true;
        }
    }

    /// <summary>
    /// A connection to a server.
    /// </summary>
    public class TfsConfigurationServer : TfsConnection
    {
        public TfsConfigurationServer(Uri uri, ICredentials credentials) : base(uri, credentials, false) { }
    }

    /// <summary>
    /// A connection to a project collection, at the server's uri + "/" + the collection's name.
    /// </summary>
    public class TfsTeamProjectCollection : TfsConnection
    {
        public TfsTeamProjectCollection(Uri uri, ICredentials credentials) : base(uri, credentials, true) { }
    }
}

namespace Microsoft.TeamFoundation.Framework.Common
{
    /// <summary>
    /// The kinds of catalog nodes.
    /// </summary>
    public static class CatalogResourceTypes
    {
        public static readonly Guid ProjectCollection = new Guid("5f3c9b1e-0c3a-4d0e-9a57-1c0a2f6b7d01");
        public static readonly Guid TeamProject = new Guid("5f3c9b1e-0c3a-4d0e-9a57-1c0a2f6b7d02");
    }

    public enum CatalogQueryOptions
    {
        None,
        IncludeParents
    }
}

namespace Microsoft.TeamFoundation.Framework.Client
{
    /// <summary>
    /// The user that a connection logged in as.
    /// </summary>
    public class TeamFoundationIdentity
    {
        internal TeamFoundationIdentity(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }
    }

    /// <summary>
    /// What a catalog node stands for.
    /// </summary>
    public class CatalogResource
    {
        internal CatalogResource(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }
    }

    /// <summary>
    /// A server, a collection or a project in the catalog.
    /// </summary>
    public class CatalogNode
    {
        private readonly XElement element;

        internal CatalogNode(XElement element)
        {
            this.element = element;
            Resource = new CatalogResource((string)element.Attribute("name"));
        }

        public CatalogResource Resource { get; private set; }

        /// <summary>
        /// A server's collections, or a collection's projects, where the resource types ask for them.
        /// </summary>
        public ReadOnlyCollection<CatalogNode> QueryChildren(Guid[] resourceTypes, bool recurse, CatalogQueryOptions queryOptions)
        {
            bool isServer = element.Name == "server";
            Guid childType = isServer ? CatalogResourceTypes.ProjectCollection : CatalogResourceTypes.TeamProject;
            if (Array.IndexOf(resourceTypes, childType) < 0)
            {
                return new ReadOnlyCollection<CatalogNode>(new CatalogNode[0]);
            }
            return element.Elements(isServer ? "collection" : "project").Select(e => new CatalogNode(e)).ToList().AsReadOnly();
        }
    }
}
