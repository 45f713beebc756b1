namespace SSCMIPTFSPluginLib
{
	/// <summary>
	/// One work item as shown to the user. The two capability flags are ints: zero disables the
	/// button, and the other fields of this kind treat any nonzero value as true.
	/// </summary>
	public class mSSCMIPIssue
	{
		/// <summary>
		/// Bug id number.
		/// </summary>
		public string mIssueId;

		/// <summary>
		/// Summary of the bug.
		/// </summary>
		public string mSummary;

		/// <summary>
		/// Bug type.
		/// </summary>
		public string mType;

		/// <summary>
		/// Bug status.
		/// </summary>
		public string mStatus;

		/// <summary>
		/// Long description of the bug.
		/// </summary>
		public string mDescription;

		/// <summary>
		/// Can this issue accept attachments? The
		/// "Report Source" button will be enabled if
		/// this is true.
		/// </summary>
		public int bUserCanAttach;

		/// <summary>
		/// Can this issue be fixed? The "Fix" button will be
		/// enabled if this is true.
		/// </summary>
		public int bUserCanFix;
	}
}
