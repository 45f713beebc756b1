/*
 * Holds the shared fixed values: error message texts, the configuration file name and its XML
 * element names, status codes, default work item queries and HTML fragments for building tables.
 * Several error texts end with a colon and space or begin with a space, so detail text is appended
 * or prepended to them, and the HTML fragments open tags that a matching close constant ends.
 */
using System;
using System.Linq;


namespace SSCMIPTFSPluginLib
{
	public static class Constants
	{
		public const int LINK_ISSUE_INDENTATION = 4;

		// String constants for errors
		public const string TFS_ERROR_1 = "The server connection configuration file could not be found.";
		/// <summary>
		/// Ends with a colon and space so the detail of the read failure can follow directly.
		/// </summary>
		public const string TFS_ERROR_2 = "There was an error reading the configuration file: ";
		public const string TFS_ERROR_3 = "Error when parsing server URI: ";
		public const string TFS_ERROR_4 = "Information for the specified project collection or team project could not be found.";
		public const string TFS_ERROR_5 = "Could not login to server: ";
		public const string TFS_ERROR_6 = "Could not retrieve the list of work items from the server.";
		public const string TFS_ERROR_7 = "The work item ID number is invalid.";
		public const string TFS_ERROR_8 = "The work item ID number is too large.";
		public const string TFS_ERROR_9 = "Could not retrieve requested work item from the server.";
		public const string TFS_ERROR_10 = "A required field was left blank: ";
		public const string TFS_ERROR_11 = "The provided date was out of the valid range: ";
		/// <summary>
		/// Used as a sandwich around a field name, for example TFS_ERROR_24 + "Priority" +
		/// TFS_ERROR_25 gives "The value for Priority is not in the correct format."; TFS_ERROR_26
		/// is the other possible ending.
		/// </summary>
		public const string TFS_ERROR_12 = "An unknown error occurred: ";
		public const string TFS_ERROR_13 = "Expected a number of days when trying to do arithmetic with @today tag in query.";
		public const string TFS_ERROR_15 = "Invalid URI: ";
		public const string TFS_ERROR_16 = "An error occurred when reading the configuration file.";
		/// <summary>
		/// The closing tag named here is the root element given by TFS_CONFIG_MSTFSCONFIG.
		/// </summary>
		public const string TFS_ERROR_17 = "An error occurred when reading a connection from the configuration file or the end of the file was reached without finding the </mstfsconfig> tag.";
		public const string TFS_ERROR_18 = "An error occurred when reading a name from the configuration file.";
		public const string TFS_ERROR_19 = "An error occurred when reading a uri from the configuration file.";
		public const string TFS_ERROR_20 = "No server connections were found in the configuration file.";
		/// <summary>
		/// Starts with two spaces because it is appended after another error message rather than
		/// shown alone.
		/// </summary>
		public const string TFS_ERROR_21 = "  Check the capitalization and spelling of the xml tags.";
		public const string TFS_ERROR_22 = "The requested filter definition could not be found.";
		public const string TFS_ERROR_23 = "The work item number was out of the valid range.";
		public const string TFS_ERROR_24 = "The value for ";
		public const string TFS_ERROR_25 = " is not in the correct format.";
		public const string TFS_ERROR_26 = " is too large.";
		public const string TFS_ERROR_27 = "Could not access server to retrieve project list: ";
		public const string TFS_ERROR_28 = "The selected filter definition is not a properly formed query statement.";
		public const string TFS_ERROR_29 = "An error occurred when reading an exclusion from the configuration file.";
		public const string TFS_ERROR_30 = "A second <name> tag was found in a connection: ";
		public const string TFS_ERROR_31 = "A second <uri> tag was found in a connection: ";
		public const string TFS_ERROR_32 = "Invalid element found in the configuration file: ";
		public const string TFS_ERROR_33 = "A connection tag was missing a <name> and/or a <uri> tag.";
		public const string TFS_ERROR_34 =  "Could not log into server to get a list of projects:";
		public const string TFS_ERROR_35 =  "MSTFS: No connections found.";

		
		// String constants for the XML configuration file
		public const string TFS_CONFIG_PATH = "\\sscmipmstfsconnections.xml";
		/// <summary>
		/// TFS_ERROR_21 tells the user to check tag capitalization, so these spellings must match
		/// the file's tags exactly.
		/// </summary>
		public const string TFS_CONFIG_MSTFSCONFIG = "mstfsconfig";
		public const string TFS_CONFIG_CONNECTION = "connection";
		public const string TFS_CONFIG_NAME = "name";
		public const string TFS_CONFIG_URI = "uri";
		public const string TFS_CONFIG_FILTER = "filter";
		public const string TFS_CONFIG_QUERY = "query";
		public const string TFS_CONFIG_SERVER = "server";
		public const string TFS_CONFIG_EXCLUDE = "exclude";
		
		public const string TFS_CONFIG_SCM_CONNECTION = "scm_server_info";
		public const string TFS_CONFIG_SCM_HOSTNAME = "hostname";
		public const string TFS_CONFIG_SCM_PORT = "port";

		/// <summary>
		/// Status codes: 0 for success, 1 for any failure.
		/// </summary>
		public const int SSCMIP_OK = 0;
		public const int SSCMIP_ERROR = 1;

		// String constants for TFS filter definitions
		public const string TFS_QUERY_ALL = "Select ID From WorkItems Where (ID = ID) Order by ID";
		public const string TFS_QUERY_PROJECT = "Select ID From WorkItems Where ([System.TeamProject] = @Project) Order by ID";

		public const string TFS_QUERY_ALL_NAME = "<None>";


		// Html table string constants
		public const string TFS_TABLE_HEADING = "<tr><td><b>";
		/// <summary>
		/// Closes only the bold tag, leaving the cell and row opened by TFS_TABLE_HEADING open for
		/// further content.
		/// </summary>
		public const string TFS_TABLE_HEADING_CLOSE = "</b>";
		public const string TFS_TABLE = "<table width=100% bgcolor=#f0f0f6 border=1  cellpadding=2 cellspacing=0 style=\" font-size:8pt;\">";
		/// <summary>
		/// Opens a nested table inside a row cell; TFS_TABLE_TIMESTAMP_TABLE_CLOSE closes the bold,
		/// cell, row and table, then the outer cell and row, in that order.
		/// </summary>
		public const string TFS_TABLE_TIMESTAMP_TABLE = "<tr><td><table width=100% bgcolor=#c9c9cf border=1 cellpadding=1 cellspacing=0 style=\" font-size:8pt;\"><tr><td><b>";
		public const string TFS_TABLE_TIMESTAMP_TABLE_CLOSE = "</b></td></tr></table></td></tr>";
		public const string TFS_TABLE_HISTORY_COMMENT = "<tr><td><span style=\" font-size:10pt;\">";
		public const string TFS_TABLE_HISTORY_COMMENT_CLOSE = "</span></td></tr>";
		/// <summary>
		/// Widths add up: 18% field name + 41% old value + 41% new value = 100%, and 18% + 82% =
		/// 100% when only the new value is shown.
		/// </summary>
		public const string TFS_TABLE_TOP_FIELD = "<td width=18% bgcolor=#d9d9df>";
		public const string TFS_TABLE_TOP_FIELD_OLD = "<td width=41% bgcolor=#d9d9df>";
		public const string TFS_TABLE_TOP_FIELD_NEW = "<td width=41% bgcolor=#d9d9df>";
		public const string TFS_TABLE_TOP_FIELD_NEWONLY = "<td width=82% bgcolor=#d9d9df>"; // used if only the new value is printed
		/// <summary>
		/// Link cells take 10% + 40% = 50% of the row, and attachment cells 40% + 10% = 50%,
		/// leaving 50% for a TFS_TABLE_COMMENT cell.
		/// </summary>
		public const string TFS_TABLE_TOP_LINK = "<td width=10% bgcolor=#d9d9df>";
		public const string TFS_TABLE_TOP_LINK_WORKITEM = "<td width=40% bgcolor=#d9d9df>";
		public const string TFS_TABLE_TOP_ATTACH_FILENAME = "<td width=40% bgcolor=#d9d9df>";
		public const string TFS_TABLE_TOP_ATTACH_SIZE = "<td width=10% bgcolor=#d9d9df>";
		public const string TFS_TABLE_COMMENT = "<td width=50% bgcolor=#d9d9df>";
		public const string TFS_TABLE_COMMENT_CLOSE = "</td>";
		public const string TFS_TABLE_TITLE = "<td bgcolor=#e5e5eb>";
		public const string TFS_TABLE_ENTRY = "<td>";
		public const string TFS_TABLE_ITEM_CLOSE = "</td>";
		/// <summary>
		/// Closes the table and then the cell and row that contain it, matching a table nested
		/// inside a row.
		/// </summary>
		public const string TFS_TABLE_CLOSE = "</table></td></tr>";

	}
}
