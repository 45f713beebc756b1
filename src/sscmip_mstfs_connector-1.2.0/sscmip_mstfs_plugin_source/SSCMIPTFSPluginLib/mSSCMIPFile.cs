using System.Linq;

namespace SSCMIPTFSPluginLib
{
	/// <summary>
	/// A file passed in for attachment. mMainline, mBranch and mRepoPath are null, and version is
	/// 0, when the file is not under source control. Check them before building repository paths.
	/// </summary>
	public class mSSCMIPFile
	{
                /// <summary>
                /// Path to the main line of the file, 
                /// for example /path/repository/main/module/dir/file.
                /// null if the file is from a path not under
                /// source control.
                /// </summary>
                public string mMainline;

                /// <summary>
                /// Path to the branch line of the file, for example
                /// /path/repositor/1.0/module/dir/file.
                /// Null if the file is on the main line or is 
                /// not under source control
                /// </summary>
                public string mBranch;

                /// <summary>
                /// Path to the repository of the file.
                /// null if the file is from a path not under
                /// source control.
                /// </summary>
                public string mRepoPath;
		
		/// <summary>
		/// Path to the file on the hard drive.
		/// </summary>
		public string mFileName;

		/// <summary>
		/// File version number.
		/// 0 if the file is from a path not under
		/// source control.
		/// </summary>
		public uint version;
	}
}
