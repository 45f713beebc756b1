namespace SSCMIPTFSPluginLib
{
	/// <summary>
	/// Login credentials and the target server for one TFS connection.
	/// </summary>
	public class mSSCMIPConnectionContext
	{
		/// <summary>
		/// Username for the TFS connection.
		/// </summary>
		public string mUsername;

		/// <summary>
		/// Password for the TFS connection.
		/// </summary>
		public string mPassword;

		/// <summary>
		/// Server to connect to.
		/// </summary>
		public string mConnection;
	}
}
