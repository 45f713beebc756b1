using System;
using System.Linq;

namespace SSCMIPTFSPluginLib
{
	/// <summary>
	/// Enumeration of the custom field types.
	/// </summary>
	public enum mSSCMIPCustomFieldType
	{
		/// <summary>
		/// The field has a list of possible values
		/// and only one value can be selected at a time.
		/// </summary>
		eDropdown,

		/// <summary>
		/// This field is a combination of several
		/// checkboxes and multiple values may be selected
		/// at a time.
		/// </summary>
		eCheckbox,

		/// <summary>
		/// This field is a short string of text. In TFS
		/// this is mapped to a string.
		/// </summary>
		eTextfield,

		/// <summary>
		/// This field is a long string of text. In TFS
		/// this is mapped to a string.
		/// </summary>
		eTextbody,

		/// <summary>
		/// This field is a date only
		/// </summary>
		eDate,

		/// <summary>
		/// This field is a date and time
		/// </summary>
		eDateTime,

		/// <summary>
		/// This field is an HTML field
		/// </summary>
		eHTMLField

	}

    /// <summary>
    /// Represents one possible value of a custom field.
    /// </summary>
    public class mSSCMIPCustomFieldValue
    {
		/// <summary>
		/// The display value for this field value.
		/// Null if this is not a custom field.
		/// </summary>
		public string mDisplayValue;

		/// <summary>
		/// Unique reference id of this field value.
		/// This value is not shown to the user
		/// and is passed back to the plugin when
		/// the user selects a specific field value.
		/// Null if this is not a custom field.
		/// </summary>
		public string mValueId;

		/// <summary>
		/// If this is not 0, this value is currently
		/// selected.
		/// </summary>
		public int bSelected;
    }

	/// <summary>
	/// Represents a custom field and all of its possible
	/// values.
	/// </summary>
	public class mSSCMIPCustomField
	{
		/// <summary>
		/// The display name value for this field.
		/// </summary>
		public string mDisplayName;

		/// <summary>
		/// Unique reference id of this field.
		/// This value is not shown to the user
		/// and is passed back to the plugin when
		/// the user selects a specific field value.
		/// </summary>
		public string mFieldId;

		/// <summary>
		/// Type of this custom field.
		/// </summary>
		public mSSCMIPCustomFieldType eType;

		/// <summary>
		/// Array of mSSCMIPCustomFieldValue structures.
		/// Each of these describes an available value
		/// for this field.
		/// </summary>
		public mSSCMIPCustomFieldValue[] aCustomFieldValues;

		/// <summary>
		/// The number of valid entries in aCustomFieldValues.
		/// </summary>
		public uint numOfFieldValues;
	}

	/// <summary>
	/// Files and fix details for one issue. mConnection holds the connection name and its details
	/// separated by \0, for example "Name\0details". Only the first numOfFiles entries of aFiles
	/// and the first numOfWorkflows entries of aCustomWorkflows are valid, so loop to those counts
	/// rather than the array lengths. aCustomWorkflows makes a round trip. It is filled with the
	/// available fields and values when the issue is loaded, and it comes back with the user's
	/// selections when the fix is accepted, each value marked through bSelected.
	/// </summary>
	public class mSSCMIPIssueAttachment
	{
		/// <summary>
		/// Bug id number.
		/// </summary>
		public string mIssueId;

		/// <summary>
		/// Connection that the associated bug belongs to.
		/// The first part of this string is the connection
		/// name and the second part is the connection details. 
		/// For example, for VSS these details are the database path.
		/// These sections are seperated with \0 characters.
		/// </summary>
		public string mConnection;

		/// <summary>
		/// Array of mSSCMIPFiles. Each one of these is a file to be
		/// attached to the associated issue.
		/// </summary>
		public mSSCMIPFile[] aFiles;

		/// <summary>
		/// Number of valid entries in the aFiles array.
		/// </summary>
		public uint numOfFiles;

		/// <summary>
		/// If this is not zero, this issue is flagged as "fixed" in the
		/// bug tracker and the plugin will enable the bug's "Accept
		/// Fix" button.
		/// </summary>
		public int bIsFixed;

		/// <summary>
		/// An array of mSSCMIPCustomField structures. Each of these is
		/// a custom field defined in the data repository. 
		/// The plugin uses these fields in the fix-in-context user interface.
		/// Whenever an issue is loaded from a tracker, this array should be
		/// set to available custom fields and their values.
		/// Once the user clicks the "accept fix" button,
		/// the plugin will pass this aray back in and this array should
		/// contain the selected / entered values.
		/// </summary>
		public mSSCMIPCustomField[] aCustomWorkflows;

		/// <summary>
		/// Number of entries in aCustomWorkflows.
		/// </summary>
		public uint numOfWorkflows;
	}

	/// <summary>
	/// Small class to pass the id, connection, and reason for failure
	/// when a failed bulk fix occurs.
	/// </summary>
	public class mSSCMIPFailedIssueAttachment
	{
		/// <summary>
		/// Bug id number.
		/// </summary>
		public string mIssueId;

		/// <summary>
		/// Connection that the associated bug belongs to.
		/// The first part of this string is the connection
		/// name and the second part is the connection details. 
		/// For example, for VSS these details are the database path.
		/// These sections are seperated with \0 characters.
		/// </summary>
		public string mConnection;

		/// <summary>
		/// The error the occurred when the bug failed
		/// to be fixed.
		/// </summary>
		public string mErrorMsg;
	}

}
