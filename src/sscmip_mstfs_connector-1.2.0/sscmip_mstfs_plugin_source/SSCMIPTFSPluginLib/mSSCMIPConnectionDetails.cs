using System;
using System.Collections.Generic;

namespace SSCMIPTFSPluginLib
{
	/// <summary>
	/// Sorts connections by the path connectionName/collectionName[/projectName]. Comparing the
	/// joined string rather than each part keeps a collection directly before its own projects.
	/// </summary>
	class TFSConnectionStructComp : System.Collections.Generic.IComparer<TFSConnectionStruct>
	{
        /// <summary>
        /// Compare TFS connections
        /// </summary>
        /// <param name="a">first connection to compare</param>
        /// <param name="b">second connection to compare</param>
        /// <returns>A negative number if the first connection comes before the second, a positive number if it comes after the second, zero if they are equal</returns>
        public int Compare(TFSConnectionStruct a, TFSConnectionStruct b)
        {
            // A null collectionName joins as an empty string, so a server connection becomes
            // "Name/". A null a or b throws.
            string aName = a.connectionName + "/" + a.collectionName;
            // The project is appended only when present, so "S/C" sorts before "S/C/P".
            if (a.projectName != null)
            {
                aName = aName + "/" + a.projectName;

            }

            string bName = b.connectionName + "/" + b.collectionName;
            if (b.projectName != null)
            {
                bName = bName + "/" + b.projectName;
            }

            // string.CompareTo is culture-sensitive, so the order can differ with the current
            // culture.
            return aName.CompareTo(bName);
        }
    }
	public class mSSCMIPConnectionDetails
	{
		/// <summary>
		/// The connection's name.
		/// </summary>
		public string mConnectionName;
		
		/// <summary>
		/// If this is not zero, this connection supports the FixedBulkNotify callback.
		/// </summary>
		public int bConnectionSupportsBulkFixEvents;
	}

	/// <summary>
	/// A server connection from the configuration file, or one of its
	/// project collections or team projects.
	/// </summary>
	class TFSConnectionStruct
	{
		/// <summary>
		/// The connection's name in the configuration file.
		/// </summary>
		public string connectionName;

		/// <summary>
		/// The project collection's name, null for a server connection.
		/// </summary>
		public string collectionName;

		/// <summary>
		/// The team project's name, null for a server or a collection.
		/// </summary>
		public string projectName;

		/// <summary>
		/// The server's URI.
		/// </summary>
		public Uri serverUri;

		/// <summary>
		/// If this is not zero, this connection supports the FixedBulkNotify callback.
		/// </summary>
		public int supportsBulkEvents;
	}

	/// <summary>
	/// A collection or team project excluded in the configuration file.
	/// </summary>
	class Exclusion
	{
		/// <summary>
		/// The excluded connection: connection name/collection[/project].
		/// </summary>
		public string connection;

		/// <summary>
		/// If true, the filters of the excluded connection are not listed.
		/// </summary>
		public bool ignoreFilters;

		/// <summary>
		/// If true, the work items of the excluded connection are not listed.
		/// </summary>
		public bool ignoreItems;
	}

}
