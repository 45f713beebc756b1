using System;
using System.Collections.Generic;

namespace SSCMIPTFSPluginLib
{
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
            string aName = a.connectionName + "/" + a.collectionName;
            if (a.projectName != null)
            {
                aName = aName + "/" + a.projectName;

            }

            string bName = b.connectionName + "/" + b.collectionName;
            if (b.projectName != null)
            {
                bName = bName + "/" + b.projectName;
            }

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

}
