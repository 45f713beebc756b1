/*
 * Connects the plug-in interface to Team Foundation work item tracking. It reads an XML connection
 * file and expands each configured server into collection and project entries. It lists stored
 * queries and the work items they return, describes a work item's fields for display or editing,
 * and adds file hyperlinks and field changes to work items. Shared state lives in static fields:
 * the plug-in directory set by LibInitialize, the connection list, the exclusion list and the
 * source control host and port. LibInitialize must run before anything reads the file, and
 * ConnectToServer turns a "connection/collection[/project]" string into an authenticated
 * collection handle, loading the list on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Text;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Common;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;

namespace SSCMIPTFSPluginLib
{
    /// <summary>
    /// Static class, so the fields below are shared by every caller in the process and persist
    /// between calls; no locking is done around them.
    /// </summary>
    public static class TFSUtil
    {
        #region Globals
        /// <summary>
        /// Holds one entry per configured server right after ParseServerConfigFile, then
        /// GetProjectList replaces it with one entry per collection (projectName null) and one per
        /// project; ConnectToServer matches against the expanded form.
        /// </summary>
        private static TFSConnectionStruct[]    connectionList;
        /// <summary>
        /// Exclusion entries keyed by "connection/collection" or "connection/collection/project",
        /// each carrying ignoreFilters and ignoreItems flags; rebuilt from scratch on every config
        /// parse.
        /// </summary>
        private static ArrayList                excludeList;
        /// <summary>
        /// Directory combined with the fixed config file name in ParseServerConfigFile; while it is
        /// unset, Path.Combine throws and the parse fails through its general catch.
        /// </summary>
        private static string                   pluginDir;
        /// <summary>
        /// Hostname and port are kept as a pair: after parsing, both hold non-empty text or both
        /// are null, and LibAttachToIssues chooses the hyperlink form from that.
        /// </summary>
        private static string                   scmServerHostname;
        private static string                   scmServerPort;
        #endregion
        #region ExternalFunctions
        /// <summary>
        /// Stores the plug-in directory where the server config file is located.
        /// </summary>
        /// <param name="pluginLocation">The SCC Manager plug-in directory (where the config file is stored).</param>
        public static void LibInitialize(ref string pluginLocation)
        {
            // Only stores the reference; the ref parameter is never written back, so the caller's
            // string is unchanged.
            pluginDir = pluginLocation;
        }

        /// <summary>
        /// Checks project list for configuration errors, outputs the list of valid connections for export.
        /// </summary>
        /// <param name="connection">Log-in credentials.</param>
        /// <param name="aDetails">List of connections that the plug-in can connect to with the specified log-in credentials.</param>
        /// <param name="numTotal">Number of items in the connection list.</param>
        /// <param name="errorMsg">Error message to be displayed by the GUI.</param>
        /// <param name="errorStatus">Flag to indicate that there was an error encountered.</param>
        public static void LibGetConnectionList(mSSCMIPConnectionContext connection,
                                                ref mSSCMIPConnectionDetails[] aDetails,
                                                ref UInt32 numTotal,
                                                ref string errorMsg,
                                                ref int errorStatus)
        {
            // Cleared so that any text present after a successful call can only come from
            // GetProjectList, which may report unreachable servers or excluded collections while
            // still returning success.
            errorMsg = null;

            // Re-reads the config file and re-queries every server on each call, so connectionList
            // is refreshed here rather than served from the cache ConnectToServer uses.
            if (GetProjectList(connection, ref errorMsg) == 1)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            // One output entry per expanded connection, in the sorted order GetProjectList left.
            aDetails = new mSSCMIPConnectionDetails[connectionList.Length];
            for (int i = 0; i < connectionList.Length; i++)
            {
                aDetails[i] = new mSSCMIPConnectionDetails();
                // A null projectName marks a collection-level entry; for example connection
                // "Main", collection "Coll" gives "Main/Coll", and with project "Proj" it gives
                // "Main/Coll/Proj", the exact strings ConnectToServer later compares against
                // mConnection.
                if (connectionList[i].projectName == null)
                {
                    aDetails[i].mConnectionName = connectionList[i].connectionName + '/' + 
                                                    connectionList[i].collectionName;
                }
                else
                {
                    aDetails[i].mConnectionName = connectionList[i].connectionName + '/' + 
                                                    connectionList[i].collectionName + '/' + 
                                                    connectionList[i].projectName;
                }
                // Copied from the entry; ParseServerConfigFile sets it to 0 for every server, so
                // the value passed on here is 0.
                aDetails[i].bConnectionSupportsBulkFixEvents = connectionList[i].supportsBulkEvents;
            }

            // The count always equals the array length; the caller receives both.
            numTotal = (UInt32)connectionList.Length;
            errorStatus = Constants.SSCMIP_OK;
        }

        /// <summary>
        /// Gets the list of filters from the server.
        /// </summary>
        /// <param name="login">The log-in credentials.</param>
        /// <param name="aFilters">The list of filters.</param>
        /// <param name="mErrorMsg">Error message to be displayed by the GUI.</param>
        /// <param name="errorStatus">Flag to indicate that there was an error encountered.</param>
        public static void LibGetFilterList(mSSCMIPConnectionContext login,
                                            ref string[] aFilters, 
                                            ref UInt32 numOfFilters, 
                                            ref string mErrorMsg, 
                                            ref int errorStatus)
        {
            // Message is reset, but an earlier value of aFilters is left alone if GetFilters
            // fails.
            mErrorMsg = null;
            // Set up front because the success path below never assigns errorStatus again.
            errorStatus = Constants.SSCMIP_OK;
            if (GetFilters(login, ref aFilters, ref mErrorMsg) == 1)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            // GetFilters always inserts the "all items" name at index 0, so on success the count
            // is at least 1.
            numOfFilters = (UInt32)aFilters.Length;
        }

        /// <summary>
        /// Gets the list of issues for a given filter.
        /// </summary>
        /// <param name="login">Log-in credentials.</param>
        /// <param name="mFilter">A filter query name.</param>
        /// <param name="aIssues">The list of issues that were acquired from the query.</param>
        /// <param name="numOfIssues">The number of issues in the above array.</param>
        /// <param name="numericIssueIds">Flag to indicate whether the issues will have numeric ids.</param>
        /// <param name="errorMsg">Error message to be displayed by the GUI.</param>
        /// <param name="errorStatus">Flag to indicate that there was an error encountered.</param>
        public static void LibGetIssueList(mSSCMIPConnectionContext login, 
                                           string mFilter,
                                           ref mSSCMIPIssue[] aIssues, 
                                           ref UInt32 numOfIssues, 
                                           ref int numericIssueIds, 
                                           ref string errorMsg, 
                                           ref int errorStatus)
        {
            // Filled by ConnectToServer; its projectName decides below whether stored queries are
            // searched across all projects or in one.
            TFSConnectionStruct projectInfo;
            // The out overload is used here because the project name is needed to pick and fill in
            // the query.
            TfsTeamProjectCollection tpc = ConnectToServer(login, out projectInfo, ref errorMsg);
            if (tpc == null)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            WorkItemStore wis = new WorkItemStore(tpc);
            if (wis == null)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                errorMsg = Constants.TFS_ERROR_6;
                return;
            }

            // Get the query to use
            string queryText = null;
            // The "all items" pseudo-filter is matched first; it is the name GetFilters places at
            // the head of every filter list.
            if (mFilter.CompareTo(Constants.TFS_QUERY_ALL_NAME) == 0)
            {
                // Collection-level connection: the unscoped query is used as it stands.
                if (projectInfo.projectName == null)
                {
                    queryText = Constants.TFS_QUERY_ALL;
                }
                else
                {
                    queryText = Constants.TFS_QUERY_PROJECT;
                    // Project-level connection: the template's "@Project" token becomes a quoted
                    // literal; a project named O'Neil becomes 'O''Neil' after EscapeQueryValue
                    // doubles the quote.
                    queryText = queryText.Replace("@Project", "'" + EscapeQueryValue(projectInfo.projectName) + "'");
                }
            }
            else
            {
                if (projectInfo.projectName == null)
                {

                    // At collection level GetFilters named each query "(Project) name", so the
                    // same name is rebuilt for each project's stored queries and compared with the
                    // requested filter.
                    foreach (Project project in wis.Projects)
                    {
                        foreach (StoredQuery query in project.StoredQueries)
                        {
                            // The project prefix keeps equally named queries in different projects
                            // apart; break leaves only the inner loop, so later projects are still
                            // scanned.
                            string name = "(" + project.Name  + ") " + query.Name;
                            
                            // These three replacements must mirror GetFilters exactly or no name
                            // will match; for example "«Shared» Bugs" loses « and has "» " turned
                            // into "/", giving "Shared/Bugs", and the fraction slash ⁄ also
                            // becomes "/".
                            name = name.Replace("«", "");
                            name = name.Replace("» ", "/");
                            name = name.Replace("⁄", "/");
                            if (mFilter.Equals(name))
                            {
                                // The stored text is copied so the lowercasing and substitution
                                // below work on a new string.
                                queryText = String.Copy(query.QueryText);
                                // The whole query, including any quoted literal text it holds, is
                                // lowercased; that is why the macro keys replaced next are written
                                // in lowercase.
                                queryText = queryText.ToLower();
                                // The substituted project name is inserted after lowercasing, so
                                // it keeps its case and has its quotes doubled.
                                queryText = queryText.Replace("@project", "'" + EscapeQueryValue(query.Project.Name) + "'");
                                // "@me" becomes the display name of the identity the connection
                                // authenticated as, quoted and escaped the same way.
                                queryText = queryText.Replace("@me", "'" + EscapeQueryValue(tpc.AuthorizedIdentity.DisplayName) + "'");
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Project-level connection: only this project's stored queries are searched,
                    // and GetFilters listed them without the "(Project)" prefix.
                    Project project = wis.Projects[projectInfo.projectName];
                    foreach (StoredQuery query in project.StoredQueries)
                    {
                        // Plain query name with no project prefix, normalized below with the same
                        // three replacements GetFilters uses.
                        string name = query.Name;

                        name = name.Replace("«", "");
                        name = name.Replace("» ", "/");
                        name = name.Replace("⁄", "/");
                        if (mFilter.Equals(name))
                        {
                            queryText = String.Copy(query.QueryText);
                            queryText = queryText.ToLower();
                            queryText = queryText.Replace("@project", "'" + EscapeQueryValue(projectInfo.projectName) + "'");
                            queryText = queryText.Replace("@me", "'" + EscapeQueryValue(tpc.AuthorizedIdentity.DisplayName) + "'");
                            break;
                        }
                    }
                }
            }

            // Still null when no stored query's normalized name equalled mFilter.
            if (queryText == null)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                errorMsg = Constants.TFS_ERROR_22;
                return;
            }

            // Kept outside the try so the result can be used after the ValidationException handler
            // returns.
            Query query1 = null;

            try
            {
                // The Query constructor checks the query text against the store; a
                // ValidationException means the stored or substituted text was rejected.
                query1 = new Query(wis, queryText);
            }
            catch (ValidationException)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                errorMsg = Constants.TFS_ERROR_28;
                return;
            }

            // Only exclusions with ignoreItems set hide work items here; ignoreFilters is handled
            // separately in GetFilters.
            ArrayList exclusionList = new ArrayList();
            foreach (Exclusion exclusion in excludeList)
            {
                if (exclusion.ignoreItems)
                {
                    exclusionList.Add(exclusion.connection);
                }
            }

            // Collects mSSCMIPIssue objects from either branch below before conversion to a typed
            // array.
            ArrayList issueList = new ArrayList();

            // Link queries return source and target ID pairs instead of work items, so IDs become
            // "source->target" strings and are reported as non-numeric.
            if (query1.IsLinkQuery)
            {
                // Each WorkItemLinkInfo carries SourceId, TargetId and LinkTypeId; top-level rows
                // have SourceId 0.
                WorkItemLinkInfo[] links = query1.RunLinkQuery();
                UInt32 numOfLinks = (UInt32)links.Length;

                if (links.Length > 0)
                {
                    // Get num digits in issue id
                    int numDigit = 0;
                    // The digit count of the last row's ID sets the zero-padding width: if it is
                    // 1234, every ID is padded to 4 digits, so 57 appears as "0057".
                    if (links[links.Length - 1].SourceId != 0)
                    {
                        numDigit = links[links.Length - 1].SourceId.ToString().Length;
                    }
                    else
                    {
                        numDigit = links[links.Length - 1].TargetId.ToString().Length;
                    }

                    // Tree query: recursion starts only from rows with SourceId 0, and
                    // GetLinkedItemTree descends to children. The project lookup is the left
                    // operand of &&, so it runs for every row, including child rows.
                    if (query1.IsTreeQuery)
                    {
                        // Itterate through links
                        for (UInt32 i = 0; i < numOfLinks; i++)
                        {
                            // Exclusion keys are built as mConnection plus "/" plus the work
                            // item's project; for a collection-level "Main/Coll" and project
                            // "Proj" that is "Main/Coll/Proj".
                            if (!exclusionList.Contains(login.mConnection + '/' + wis.GetWorkItem(links[i].TargetId).Project.Name) &&
                                links[i].SourceId == 0)
                            {
                                // Top-level rows start at indentation 0 and with no parent ID;
                                // children gain LINK_ISSUE_INDENTATION spaces per level inside the
                                // recursion.
                                GetLinkedItemTree(wis, links, i, ref issueList, 0, numDigit, true, null);
                            }
                        }
                    }
                    else
                    {
                        // One-hop link query: every row not excluded is added once, all at the
                        // same fixed indentation, without recursion.
                        for (UInt32 i = 0; i < numOfLinks; i++)
                        {
                            if (!exclusionList.Contains(login.mConnection + '/' + wis.GetWorkItem(links[i].TargetId).Project.Name))
                            {
                                GetLinkedItemTree(wis, links, i, ref issueList, Constants.LINK_ISSUE_INDENTATION, numDigit, false, null);
                            }
                        }
                    }
                }

                // IDs from link queries contain "->", so the caller is told they are not plain
                // numbers.
                numericIssueIds = 0;
            }
            else
            {
                // Flat query: the work items themselves are returned, in the order the server
                // gives.
                WorkItemCollection workItems = query1.RunQuery();

                foreach (WorkItem item in workItems)
                {
                    // Same exclusion key form as in the link branch, built from the item's own
                    // project name.
                    if (!exclusionList.Contains(login.mConnection + '/' + item.Project.Name))
                    {
                        mSSCMIPIssue issue = new mSSCMIPIssue();
                        issue.mIssueId = item.Id.ToString();
                        issue.mSummary = item.Title;
                        issue.mType = item.Type.Name;
                        issue.mStatus = item.State;
                        issue.mDescription = item.Description;
                        // Attach and fix permissions are reported as granted for every item; no
                        // check against the server is made here.
                        issue.bUserCanAttach = 1;
                        issue.bUserCanFix = 1;

                        issueList.Add(issue);
                    }
                }
                // Flat results use the bare numeric ID, with no padding.
                numericIssueIds = 1;
            }

            // An empty list gives a zero-length array and a count of 0, which is still a
            // successful result.
            aIssues = (mSSCMIPIssue[])issueList.ToArray(typeof(mSSCMIPIssue));
            numOfIssues = (UInt32)issueList.Count;
        }

        /// <summary>
        /// Gets the details of a work item, namely the lists of custom fields and workflows.
        /// </summary>
        /// <param name="login">Log-in credentials.</param>
        /// <param name="issueId">The work item ID.</param>
        /// <param name="mIssue">The work item object.</param>
        /// <param name="mCustomFields">The list of custom fields for the work item.</param>
        /// <param name="numOfCustomFields">The size of the above array.</param>
        /// <param name="errorMsg">Error message to be displayed by the GUI.</param>
        /// <param name="errorStatus">Flag to indicate that there was an error encountered.</param>
        public static void LibGetIssueDetails(mSSCMIPConnectionContext login, 
                                              string issueId, 
                                              ref mSSCMIPIssue mIssue,
                                              ref mSSCMIPCustomField[] mCustomFields,
                                              ref UInt32 numOfCustomFields, 
                                              ref string errorMsg, 
                                              ref int errorStatus)
        {
            // The overload without projectInfo is enough here because the work item ID alone
            // locates the item.
            TfsTeamProjectCollection tpc = ConnectToServer(login, ref errorMsg);
            if (tpc == null)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            WorkItemStore wis = new WorkItemStore(tpc);
            if (wis == null)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                errorMsg = Constants.TFS_ERROR_6;
                return;
            }

            // readOnly true asks for the display set: the five core fields shown by GetIssue are
            // left out and the Links and Attachments HTML pseudo-fields are appended.
            mCustomFields = TFSUtil.GetCustomFields(wis, issueId, true, ref errorMsg);
            if (mCustomFields == null)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }
            // GetCustomFields has already parsed and fetched the item, so an invalid ID fails
            // there first with its own message.
            numOfCustomFields = (uint)mCustomFields.Length;

            // Accepts link-query IDs such as "0007->0012" by using only the text after the last
            // arrow.
            int workItemID = TFSUtil.ParseItemId(issueId, ref errorMsg);

            if (workItemID == -1)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            WorkItem item = null;

            try
            {
                // The two exceptions are mapped to different messages: an out-of-range ID and an
                // item that is missing or not visible to this user.
                item = wis.GetWorkItem(workItemID);
            }

            catch (ArgumentOutOfRangeException)
            {
                errorMsg = Constants.TFS_ERROR_23;
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            catch (DeniedOrNotExistException)
            {
                errorMsg = Constants.TFS_ERROR_9;
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            // Summary, type, state and description come from GetIssue, the same mapping used for
            // flat query results.
            mIssue = GetIssue(item);
        }

        /// <summary>
        /// Retrieves the list of custom fields from the server to display on the GUI.
        /// </summary>
        /// <param name="login">The log-in credentials.</param>
        /// <param name="pIssueIds">The array of IssueIds to be fixed.</param>
        /// <param name="numOfIssues">The number of issues to be fixed.</param>
        /// <param name="customFields">The list of custom fields and custom workflows.</param>
        /// <param name="numOfCustomFields">The number of custom fields and workflows.</param>
        public static void LibGetFixWorkflow(mSSCMIPConnectionContext login, string[] pIssueIds, UInt32 numOfIssues,
            ref mSSCMIPCustomField[] customFields, ref UInt32 numOfCustomFields, ref string errorMsg, ref int errorStatus)
        {
            // Connects with the overload that does not return project details; only the first
            // issue is read below.
            TfsTeamProjectCollection tpc = ConnectToServer(login, ref errorMsg);
            if (tpc == null)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            WorkItemStore wis = new WorkItemStore(tpc);
            if (wis == null)
            {
                errorMsg = Constants.TFS_ERROR_6;
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            // Field choices are built from the first ID alone, with readOnly false, so the list
            // holds editable fields plus System.Reason; the same values are then applied to each
            // issue in LibAttachToIssues.
            customFields = TFSUtil.GetCustomFields(wis, pIssueIds[0], false, ref errorMsg);
            if (customFields == null)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }
            numOfCustomFields = (uint)customFields.Length;
        }

        /// <summary>
        /// Attach files to issues
        /// </summary>
        /// <param name="login">log-in credentials</param>
        /// <param name="issueAttachments">The issues with the files to attach to each of them</param>
        /// <param name="numOfAttachments">Number of entries in the above array</param>
        /// <param name="failedAttachments">The issues the files could not be attached to</param>
        /// <param name="numOfFailedAttachments">Number of entries in the above array</param>
        /// <param name="errorMsg">Error message</param>
        /// <param name="errorStatus">Indicates that an error occurred</param>
        public static void LibAttachToIssues(mSSCMIPConnectionContext login,
                                            ref mSSCMIPIssueAttachment[] issueAttachments,
                                            UInt32 numOfAttachments,
                                            ref mSSCMIPFailedIssueAttachment[] failedAttachments,
                                            ref UInt32 numOfFailedAttachments,
                                            ref string errorMsg,
                                            ref int errorStatus)
        {
            // Starts empty and grows by one slot through Array.Resize for each failure, recording
            // connection, issue ID and that entry's message.
            failedAttachments = new mSSCMIPFailedIssueAttachment[0];

            // Each attachment entry is handled on its own, with its own connection, login and work
            // item, so one failing entry does not stop the others except where a return is
            // reached.
            for(UInt32 g = 0; g < numOfAttachments; g++) {
                // Per-entry message copied into the failure record; errorMsg is a separate,
                // call-wide message.
                string errorMsg2 = null;
                // Parse failures such as non-numeric text produce -1 and a message in errorMsg2
                // without contacting the server.
                int workItemID = ParseItemId(issueAttachments[g].mIssueId, ref errorMsg2);
                if (workItemID == -1)
                {
                    Array.Resize(ref failedAttachments, failedAttachments.Length + 1);
                    int temp = failedAttachments.Length - 1;
                    failedAttachments[temp] = new mSSCMIPFailedIssueAttachment();
                    failedAttachments[temp].mConnection = issueAttachments[g].mConnection;
                    failedAttachments[temp].mIssueId = issueAttachments[g].mIssueId;
                    failedAttachments[temp].mErrorMsg = errorMsg2;
                }
                else
                {
                    // The normalized ID is written back into the caller's array, so "0007->0012"
                    // becomes "12" and any later failure record for this entry carries the bare
                    // number.
                    issueAttachments[g].mIssueId = workItemID.ToString();
                    // A fresh context pairs the shared credentials with this entry's connection
                    // string, so entries from different collections each authenticate separately.
                    mSSCMIPConnectionContext conCon = new mSSCMIPConnectionContext();
                    conCon.mUsername = login.mUsername;
                    conCon.mPassword = login.mPassword;
                    conCon.mConnection = issueAttachments[g].mConnection;
                    // On failure ConnectToServer leaves its message in errorMsg2, which goes into
                    // the failure record.
                    TfsTeamProjectCollection tpc = ConnectToServer(conCon, ref errorMsg2);
                    if (tpc == null)
                    {
                        errorStatus = Constants.SSCMIP_ERROR;

                        Array.Resize(ref failedAttachments, failedAttachments.Length + 1);
                        int temp = failedAttachments.Length - 1;
                        failedAttachments[temp] = new mSSCMIPFailedIssueAttachment();
                        failedAttachments[temp].mConnection = issueAttachments[g].mConnection;
                        failedAttachments[temp].mIssueId = issueAttachments[g].mIssueId;
                        failedAttachments[temp].mErrorMsg = errorMsg2;
                    }
                    else
                    {
                        // A store is created per entry because each entry may target a different
                        // collection.
                        WorkItemStore wis = new WorkItemStore(tpc);
                        if (wis == null)
                        {
                            errorMsg2 = Constants.TFS_ERROR_6;
                            errorStatus = Constants.SSCMIP_ERROR;

                            Array.Resize(ref failedAttachments, failedAttachments.Length + 1);
                            int temp = failedAttachments.Length - 1;
                            failedAttachments[temp] = new mSSCMIPFailedIssueAttachment();
                            failedAttachments[temp].mConnection = issueAttachments[g].mConnection;
                            failedAttachments[temp].mIssueId = issueAttachments[g].mIssueId;
                            failedAttachments[temp].mErrorMsg = errorMsg2;
                        }
                        else
                        {
                            WorkItem item = null;
                            try
                            {
                                // Catching both exceptions leaves item null, which the following
                                // check turns into a failure record carrying the matching message.
                                item = wis.GetWorkItem(workItemID);
                            }
                            catch (ArgumentOutOfRangeException)
                            {
                                errorMsg2 = Constants.TFS_ERROR_23;
                                errorStatus = Constants.SSCMIP_ERROR;
                            }
                            catch (DeniedOrNotExistException)
                            {
                                errorMsg2 = Constants.TFS_ERROR_9;
                                errorStatus = Constants.SSCMIP_ERROR;
                            }
                            // Covers both caught exceptions; item stays null in either case.
                            if (item == null)
                            {
                                Array.Resize(ref failedAttachments, failedAttachments.Length + 1);
                                int temp = failedAttachments.Length - 1;
                                failedAttachments[temp] = new mSSCMIPFailedIssueAttachment();
                                failedAttachments[temp].mConnection = issueAttachments[g].mConnection;
                                failedAttachments[temp].mIssueId = issueAttachments[g].mIssueId;
                                failedAttachments[temp].mErrorMsg = errorMsg2;
                            }
                            else
                            {
                                // PartialOpen puts the item into edit mode so that link additions
                                // and field assignments below can be saved.
                                item.PartialOpen();

                                // One hyperlink is added per file in this entry.
                                for (uint i = 0; i < issueAttachments[g].numOfFiles; i++)
                                {
                                    string prefix = "http://";
                                    string postfix;
                                    // Hostname and port are either both set or both null after
                                    // parsing, so checking both picks one of the two forms.
                                    if (scmServerHostname == null || scmServerPort == null)
                                    {
                                        postfix = "Surround SCM - ";
                                    }
                                    else
                                    {
                                        postfix = "sscm://" + scmServerHostname + ":" + scmServerPort;
                                    }
                                    postfix += "//" + issueAttachments[g].aFiles[i].mBranch + "//" + issueAttachments[g].aFiles[i].mRepoPath + "/" + issueAttachments[g].aFiles[i].mFileName;
                                    
                                    // The location string is passed to Hyperlink unchanged, so
                                    // branch, path and file names appear in it as given.
                                    Hyperlink link = new Hyperlink(prefix + postfix);
                                    // The file version goes into the link comment, which is what
                                    // gets refreshed when the same location is linked again.
                                    link.Comment = "Version " + issueAttachments[g].aFiles[i].version;

                                    try
                                    {
                                        // Links.Add raises ValidationException when the item
                                        // refuses the link; the handler treats a hyperlink with
                                        // the same Location as the same link.
                                        item.Links.Add(link);
                                    }
                                    catch (ValidationException)
                                    {
                                        // Existing links are scanned for a Hyperlink with an
                                        // identical Location; only exact type Hyperlink is
                                        // considered.
                                        IEnumerator itr = item.Links.GetEnumerator();
                                        bool updatedComment = false;
                                        while (itr.MoveNext())
                                        {
                                            // Exact type comparison: subclasses of Hyperlink, if
                                            // any, are not matched.
                                            if (itr.Current.GetType() == typeof(Hyperlink))
                                            {
                                                if (((Hyperlink)itr.Current).Location == link.Location)
                                                {
                                                    if (((Hyperlink)itr.Current).Comment != link.Comment)
                                                    {
                                                        ((Hyperlink)itr.Current).Comment = link.Comment;
                                                    }
                                                    // Finding the location counts as success even if the
                                                    // comment was already equal, so re-attaching the
                                                    // same version is not a failure.
                                                    updatedComment = true;
                                                    break;
                                                }
                                            }
                                        }
                                        // No matching hyperlink means the refusal had another
                                        // cause, so the file is recorded as failed and the loop
                                        // moves on to the next file.
                                        if (!updatedComment)
                                        {
                                            errorMsg = Constants.TFS_ERROR_15 + link.Location;
                                            errorStatus = Constants.SSCMIP_ERROR;

                                            Array.Resize(ref failedAttachments, failedAttachments.Length + 1);
                                            int temp = failedAttachments.Length - 1;
                                            failedAttachments[temp] = new mSSCMIPFailedIssueAttachment();
                                            failedAttachments[temp].mConnection = issueAttachments[g].mConnection;
                                            failedAttachments[temp].mIssueId = issueAttachments[g].mIssueId;
                                            failedAttachments[temp].mErrorMsg = errorMsg2;

                                            // Skips to the next file of this same entry; the item
                                            // stays open.
                                            continue;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Any other exception also sets the call-wide errorMsg and
                                        // errorStatus and records a failure for this entry.
                                        errorMsg = Constants.TFS_ERROR_12 + e.Message;
                                        errorStatus = Constants.SSCMIP_ERROR;

                                        Array.Resize(ref failedAttachments, failedAttachments.Length + 1);
                                        int temp = failedAttachments.Length - 1;
                                        failedAttachments[temp] = new mSSCMIPFailedIssueAttachment();
                                        failedAttachments[temp].mConnection = issueAttachments[g].mConnection;
                                        failedAttachments[temp].mIssueId = issueAttachments[g].mIssueId;
                                        failedAttachments[temp].mErrorMsg = errorMsg2;

                                        // Reset discards the item's pending edits and Close ends
                                        // edit mode.
                                        item.Reset();
                                        item.Close();
                                    }
                                }

                                // bIsFixed equal to 1 means the user chose field values that must
                                // be applied along with the links.
                                if (issueAttachments[g].bIsFixed == 1)
                                {
                                    errorMsg2 = null;
                                    // ModifyFields assigns the chosen values in place; a return of
                                    // 1 means a required value was blank or a value could not be
                                    // converted.
                                    if (ModifyFields(item, issueAttachments, (int)g, ref errorMsg2) == 1)
                                    {
                                        Array.Resize(ref failedAttachments, failedAttachments.Length + 1);
                                        int temp = failedAttachments.Length - 1;
                                        failedAttachments[temp] = new mSSCMIPFailedIssueAttachment();
                                        failedAttachments[temp].mConnection = issueAttachments[g].mConnection;
                                        failedAttachments[temp].mIssueId = issueAttachments[g].mIssueId;
                                        failedAttachments[temp].mErrorMsg = errorMsg2;

                                        item.Reset();
                                        item.Close();
                                    }
                                    else
                                    {
                                        // Validate returns the fields whose current values the
                                        // store rejects; an empty list allows the save.
                                        ArrayList validationRet = item.Validate();
                                        if (validationRet.Count == 0)
                                        {
                                            try
                                            {
                                                // Nothing is written when no link or field actually
                                                // changed.
                                                if (item.IsDirty)
                                                {
                                                    item.Save();
                                                }
                                                else
                                                {
                                                    // Reset clears edit state on an unchanged item
                                                    // before it is closed.
                                                    item.Reset();
                                                }
                                            }
                                            catch (ValidationException)
                                            {
                                                // A ValidationException from Save is answered by
                                                // discarding the edits, and the loop continues to
                                                // the next entry.
                                                item.Reset();
                                            }
                                            catch (Exception e)
                                            {
                                                // Any other save failure sets the call-wide error
                                                // and returns at once, so later entries are not
                                                // processed.
                                                errorMsg = Constants.TFS_ERROR_12 + e.Message;
                                                errorStatus = Constants.SSCMIP_ERROR;

                                                item.Reset();
                                                item.Close();
                                                return;
                                            }
                                            finally
                                            {
                                                // Runs on every exit from this try, including the
                                                // return in the catch above.
                                                item.Close();
                                            }
                                        }
                                        else
                                        {
                                            // Validation failures are listed by field name, for
                                            // example "The following fields are invalid: State,
                                            // Reason".
                                            Object[] validationErr = validationRet.ToArray();
                                            Array.Resize(ref failedAttachments, failedAttachments.Length + 1);
                                            int temp = failedAttachments.Length - 1;
                                            failedAttachments[temp] = new mSSCMIPFailedIssueAttachment();
                                            failedAttachments[temp].mConnection = issueAttachments[g].mConnection;
                                            failedAttachments[temp].mIssueId = issueAttachments[g].mIssueId;
                                            // The message is built fresh here rather than taken
                                            // from errorMsg2.
                                            failedAttachments[temp].mErrorMsg = "The following fields are invalid: ";
                                            for (UInt32 i = 0; i < validationErr.Length; i++)
                                            {
                                                if (i != 0)
                                                {
                                                    failedAttachments[temp].mErrorMsg += ", ";
                                                }
                                                failedAttachments[temp].mErrorMsg += ((Field)validationErr[i]).Name;
                                            }

                                            item.Reset();
                                            item.Close();
                                        }
                                    }
                                }
                                else
                                {
                                    // Not fixed: only the hyperlinks added above need saving.
                                    // errorStatus is set to OK here so a save failure can be
                                    // detected just below.
                                    errorStatus = Constants.SSCMIP_OK;
                                    if (item.IsDirty)
                                    {
                                        try
                                        {
                                            item.Save();
                                        }
                                        catch (Exception e)
                                        {
                                            // A failed save discards the edits and ends the whole
                                            // call.
                                            item.Reset();
                                            errorStatus = Constants.SSCMIP_ERROR;
                                            errorMsg = e.Message;
                                            // Set here because the early return below skips the
                                            // final count assignment.
                                            numOfFailedAttachments = (UInt32)failedAttachments.Length;
                                        }
                                    }
                                    else
                                    {
                                        item.Reset();
                                    }
                                    // Closed whether it was saved or reset.
                                    item.Close();

                                    // Only a save failure in this branch changes errorStatus from
                                    // the OK set above.
                                    if (errorStatus != Constants.SSCMIP_OK)
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Reached only when every entry was processed; per-entry problems are reported through
            // failedAttachments.
            numOfFailedAttachments = (UInt32)failedAttachments.Length;
            // Set to OK on this path even if an entry set an error earlier, so callers read
            // failures from failedAttachments.
            errorStatus = Constants.SSCMIP_OK;
        }

        /// <summary>
        /// Checks if the custom fields and custom workflows are valid.
        /// </summary>
        /// <param name="login">The log-in credentials.</param>
        /// <param name="mIssueIds">The array of issues IDs to be checked.</param>
        /// <param name="numOfIssues">The number of IDs in the above array.</param>
        /// <param name="customFields">The list of custom fields and workflows to be checked.</param>
        /// <param name="numOfCustomFields">The size of the above array.</param>
        /// <param name="bWorkflowIsValid">Flag indicating if the custom fields and workflows are valid (1) or not (0).</param>
        public static void LibValidateWorkflow(mSSCMIPConnectionContext login, string[] mIssueIds, UInt32 numOfIssues, 
            ref mSSCMIPCustomField[] customFields, UInt32 numOfCustomFields, ref int bWorkflowIsValid, ref string errorMsg, ref int errorStatus)
        {
            // Starts as valid; only a non-empty validation result below clears it, and early error
            // returns leave it at 1.
            bWorkflowIsValid = 1;
            // Uses the shared connection of this call for the first issue ID only.
            TfsTeamProjectCollection tpc = ConnectToServer(login, ref errorMsg);
            if (tpc == null)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            WorkItemStore wis = new WorkItemStore(tpc);
            if (wis == null)
            {
                errorMsg = Constants.TFS_ERROR_6;
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            // Only the first issue is checked; the field values are tried on that one item.
            int workItemID = TFSUtil.ParseItemId(mIssueIds[0], ref errorMsg);
            if (workItemID == -1)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            WorkItem item = null;
            try
            {
                item = wis.GetWorkItem(workItemID);
            }

            catch (ArgumentOutOfRangeException)
            {
                errorMsg = Constants.TFS_ERROR_23;
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            catch (DeniedOrNotExistException)
            {
                errorMsg = Constants.TFS_ERROR_9;
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            // Kept alongside the caught exceptions so a null result is reported the same way as a
            // missing item.
            if (item == null)
            {
                errorMsg = Constants.TFS_ERROR_9;
                errorStatus = Constants.SSCMIP_ERROR;
                return;
            }

            // Edit mode is needed so ModifyFields can assign values; the changes are discarded at
            // the end.
            item.PartialOpen();
            // Wraps the custom fields in a one-entry attachment array with no files and bIsFixed
            // 0, so ModifyFields can be reused unchanged.
            mSSCMIPIssueAttachment[] temp = new mSSCMIPIssueAttachment[1];
            temp[0] = new mSSCMIPIssueAttachment();
            temp[0].mIssueId = mIssueIds[0];
            temp[0].mConnection = login.mConnection;
            temp[0].aFiles = null;
            temp[0].numOfFiles = 0;
            temp[0].bIsFixed = 0;
            // The caller's field array is passed by reference; ModifyFields only reads it.
            temp[0].aCustomWorkflows = customFields;
            temp[0].numOfWorkflows = numOfCustomFields;
            // A blank required value or a conversion failure ends the check with an error rather
            // than a validity result.
            if (ModifyFields(item, temp, 0, ref errorMsg) == 1)
            {
                errorStatus = Constants.SSCMIP_ERROR;
                item.Reset();
                item.Close();
                return;
            }
            // The store's validation of the trial values decides validity; nothing is saved.
            ArrayList validationRet = item.Validate();
            if (validationRet.Count == 0)
            {
                bWorkflowIsValid = 1;
            }
            else
            {
                // Lists the rejected field names joined by ", " after a fixed prefix.
                bWorkflowIsValid = 0;
                errorMsg = "The following fields are set to invalid values: ";
                for (int i = 0; i < validationRet.Count; i++)
                {
                    if (i != 0)
                    {
                        errorMsg += ", ";
                    }
                    errorMsg += ((Field)validationRet[i]).Name;
                }
            }
            // Reset discards the trial assignments, so the item on the server is left unchanged.
            item.Reset();
            item.Close();
        }
        #endregion
        #region InternalFunctions
        /// <summary>
        /// Opens the server config file and populates the project list.
        /// </summary>
        /// <returns>Returns a code that indicates the completion state of the method.</returns>
        static private int GetProjectList(mSSCMIPConnectionContext conDetails, ref string errorMsg)
        {
            // Becomes true as soon as any collection on any server is kept, which is what decides
            // success below.
            bool subscriptionFound = false;
            // Stays 0 unless no collection was kept; partial failures leave a message but still
            // return 0.
            int status = 0;
            errorMsg = null;

            // Get server connection config file params
            if (TFSUtil.ParseServerConfigFile(ref errorMsg) == 1)
            {
                // Config parse failures stop everything; errorMsg already holds the parse message.
                return 1;
            }

            // Get server full project list
            TFSConnectionStruct[] projList = new TFSConnectionStruct[0];
            // The same credentials are used for every configured server.
            NetworkCredential netCred = new NetworkCredential(conDetails.mUsername, conDetails.mPassword);
            // All exclusion keys are used here, whatever their flags, to drop collections and
            // projects from the list.
            ArrayList exclusionList = new ArrayList();
            foreach (Exclusion exclusion in excludeList)
            {
                exclusionList.Add(exclusion.connection);
            }

            // Expand the collections and projects of each server
            foreach(TFSConnectionStruct conFig in connectionList)
            {
                
                // Stays null only when the catch below runs, and that path continues past the
                // server.
                CatalogNode node = null;
                try
                {
                    // Authenticate makes a connection problem surface here as an exception instead
                    // of during the catalog query.
                    TfsConfigurationServer tfs = new TfsConfigurationServer(conFig.serverUri, netCred);
                    tfs.Authenticate();
                    node = tfs.CatalogNode;
                }
                catch (Exception e)
                {
                    // Messages accumulate: the first problem adds the TFS_ERROR_34 header and
                    // later ones are joined with ", ", each on a new line with the server URI and
                    // connection name.
                    if (errorMsg == null)
                    {
                        errorMsg = Constants.TFS_ERROR_34;
                    }
                    else
                    {
                        errorMsg += ", ";
                    }
                    errorMsg += "\n" + conFig.serverUri.ToString() + " (" + conFig.connectionName + ")";

                    // Exact type checks: only these two exception types get specific text, and
                    // everything else, subclasses included, is reported as unknown.
                    if (e.GetType() == typeof(TeamFoundationServiceUnavailableException))
                    {
                        errorMsg += " - Server not found";
                    }
                    else if (e.GetType() == typeof(TeamFoundationServerUnauthorizedException))
                    {
                        errorMsg += " - Unauthorized to login to server";
                    }
                    else
                    {
                        errorMsg += " - Unknown error occurred";
                    }
                    // One unreachable server does not stop the others from being expanded.
                    continue;
                }

                // Non-recursive query for collection nodes directly under the configuration
                // server.
                ReadOnlyCollection<CatalogNode> collections = node.QueryChildren(new Guid[] { CatalogResourceTypes.ProjectCollection }, false, CatalogQueryOptions.None);

                // Each collection becomes one entry, and each of its projects not excluded becomes
                // another.
                foreach (CatalogNode collection in collections)
                {
                    // An excluded collection is reported in errorMsg with " - Excluded", and none
                    // of its projects are listed.
                    if (exclusionList.Contains(conFig.connectionName + '/' + collection.Resource.DisplayName))
                    {
                        if (errorMsg == null)
                        {
                            errorMsg = Constants.TFS_ERROR_34;
                        }
                        else
                        {
                            errorMsg += ", ";
                        }
                        // Reported with the "connection/collection" key so the user can see which
                        // exclusion applied.
                        errorMsg += "\n" + conFig.connectionName + '/' + collection.Resource.DisplayName + " - Excluded";
                    }
                    else
                    {
                        // Any kept collection counts, even one with no visible projects.
                        subscriptionFound = true;
                        TFSConnectionStruct temp = new TFSConnectionStruct();
                        temp.collectionName = collection.Resource.DisplayName;
                        temp.connectionName = conFig.connectionName;
                        // A null projectName is what marks this as a collection-level entry
                        // elsewhere in the class.
                        temp.projectName = null;
                        temp.serverUri = conFig.serverUri;
                        temp.supportsBulkEvents = conFig.supportsBulkEvents;

                        // Grows the array one slot at a time; the final order comes from the sort
                        // below.
                        Array.Resize(ref projList, projList.Length + 1);
                        projList[projList.Length - 1] = temp;

                        // Team project nodes under this collection; the child query is
                        // non-recursive.
                        ReadOnlyCollection<CatalogNode> projects = collection.QueryChildren(new Guid[] { CatalogResourceTypes.TeamProject }, false, CatalogQueryOptions.IncludeParents);

                        foreach (CatalogNode project in projects)
                        {
                            // Project-level exclusions are dropped silently, unlike collection
                            // exclusions.
                            if (!exclusionList.Contains(conFig.connectionName + '/' + collection.Resource.DisplayName + '/' + project.Resource.DisplayName))
                            {
                                TFSConnectionStruct temp2 = new TFSConnectionStruct();
                                temp2.connectionName = conFig.connectionName;
                                temp2.serverUri = conFig.serverUri;
                                temp2.supportsBulkEvents = conFig.supportsBulkEvents;
                                temp2.collectionName = collection.Resource.DisplayName;
                                temp2.projectName = project.Resource.DisplayName;

                                // Project entries follow their collection entry here, but the sort
                                // below sets the final order.
                                Array.Resize(ref projList, projList.Length + 1);
                                projList[projList.Length - 1] = temp2;
                            }
                        }
                    }
                }
            }

            // Sort list
            TFSConnectionStructComp comparer = new TFSConnectionStructComp();
            // The comparer decides the order the GUI shows; the array from the file order is
            // replaced after sorting.
            Array.Sort(projList, comparer);

            // Set list
            connectionList = projList;

            // Flag for no subscriptions
            if (!subscriptionFound)
            {
                // No collection was kept: if no server message exists yet, TFS_ERROR_35 explains
                // the empty result; either way the call fails.
                if (errorMsg == null)
                {
                    errorMsg = Constants.TFS_ERROR_35;
                    status = 1;
                }
                else
                {
                    status = 1;
                }
            }
            // 0 here can still come with a non-empty errorMsg describing skipped servers or
            // collections.
            return status;
        }

        /// <summary>
        /// Opens the server config file and populates the connection list.
        /// </summary>
        /// <param name="errorMsg">Error message</param>
        /// <returns>Returns a code that indicates the completion state of the method.</returns>
        static private int ParseServerConfigFile(ref string errorMsg)
        {
            // Collected per-server entries; assigned to connectionList only after the whole file
            // parses.
            TFSConnectionStruct[] tempList = new TFSConnectionStruct[0];
            // Exclusions and source control settings are reset on every parse so stale values from
            // an earlier file never survive.
            excludeList = new ArrayList();
            scmServerHostname = null;
            scmServerPort = null;
            // Declared outside the try so the finally block can close whichever reader is open.
            XmlTextReader reader = null;

            try
            {
                // The file name is fixed and looked up in the plug-in directory.
                reader = new XmlTextReader(Path.Combine(pluginDir, "sscmipmstfsconnections.xml"));
                // With no resolver, external entities and DTDs referenced by the file are not
                // fetched.
                reader.XmlResolver = null;
                // The root element must match TFS_CONFIG_MSTFSCONFIG; otherwise an XmlException
                // reaches the outer catch and TFS_ERROR_16 is reported.
                reader.ReadStartElement(Constants.TFS_CONFIG_MSTFSCONFIG);
                try
                {
                    // Each connection element anywhere after the root is read in document order.
                    while (reader.ReadToFollowing(Constants.TFS_CONFIG_CONNECTION))
                    {
                        // One struct per connection element, filled from its child elements.
                        TFSConnectionStruct server = new TFSConnectionStruct();
                        reader.ReadStartElement(Constants.TFS_CONFIG_CONNECTION);

                        // Track duplicates and missing values; each connection needs exactly one
                        // name and one URI.
                        bool isNameRead         = false,
                             isUriRead          = false;

                        try
                        {
                            // Reads child elements until the closing tag; IsStartElement also
                            // skips whitespace and comments.
                            while (reader.IsStartElement())
                            {
                                // The if blocks for name and URI end with continue, so the final
                                // else only catches elements other than name, URI and exclude.
                                if (reader.Name.Equals(Constants.TFS_CONFIG_NAME))
                                {
                                    try
                                    {
                                        // A second name element is an error reported with the
                                        // first name read.
                                        if (isNameRead)
                                        {
                                            errorMsg = Constants.TFS_ERROR_30 + server.connectionName;
                                            return 1;
                                        }
                                        // ReadElementContentAsString moves the reader past the
                                        // element's end tag, so continue lands on the next child.
                                        server.connectionName = reader.ReadElementContentAsString().Trim();
                                        isNameRead = true;
                                        // Skips the exclude check below, whose else branch would
                                        // otherwise report the name element as unknown.
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                        errorMsg = Constants.TFS_ERROR_18 + Constants.TFS_ERROR_21;
                                        return 1;
                                    }
                                }
                                if (reader.Name.Equals(Constants.TFS_CONFIG_URI))
                                {
                                    try
                                    {
                                        // A second URI element is an error reported with the URI
                                        // already read.
                                        if (isUriRead)
                                        {
                                            errorMsg = Constants.TFS_ERROR_31 + server.serverUri;
                                            return 1;
                                        }
                                        // Text that is not a valid absolute URI makes the Uri
                                        // constructor throw, which the general catch turns into
                                        // TFS_ERROR_19.
                                        server.serverUri = new Uri(reader.ReadElementContentAsString().Trim());
                                        isUriRead = true;
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                        errorMsg = Constants.TFS_ERROR_19 + Constants.TFS_ERROR_21;
                                        return 1;
                                    }
                                }
                                // An exclude element only contributes attributes; its keys are
                                // built from the connection name read so far.
                                if (reader.Name.Equals(Constants.TFS_CONFIG_EXCLUDE))
                                {
                                    // Collection is required for a usable key; project is
                                    // optional.
                                    string mCollection = null;
                                    string mProject = null;
                                    // Both flags default to hiding; only the exact lowercase
                                    // attribute value "false" turns one off.
                                    bool mFilters = true;
                                    bool mItems = true;
                                    // Attributes are read in any order; unknown attribute names
                                    // are ignored.
                                    while (reader.MoveToNextAttribute())
                                    {
                                        if (reader.Name.Equals("collection"))
                                        {
                                            mCollection = reader.Value;
                                        }
                                        else if (reader.Name.Equals("project"))
                                        {
                                            mProject = reader.Value;
                                        }
                                        else if (reader.Name.Equals("ignorefilters"))
                                        {
                                            if (reader.Value.Equals("false"))
                                            {
                                                mFilters = false;
                                            }
                                        }
                                        else if (reader.Name.Equals("ignoreitems"))
                                        {
                                            if (reader.Value.Equals("false"))
                                            {
                                                mItems = false;
                                            }
                                        }
                                    }
                                    // Move to attribute's close tag
                                    reader.Read();

                                    // An exclude without a collection attribute is dropped, even
                                    // if it names a project. The reader.Read just above moves past
                                    // the exclude element, as its comment says.
                                    if (mCollection != null)
                                    {
                                        // The name element must come before any exclude element in
                                        // the same connection, since the key uses connectionName
                                        // as read so far; for name "Main", collection "Coll" and
                                        // project "Proj" the key is "Main/Coll/Proj".
                                        string pref = server.connectionName + '/' + mCollection;

                                        if (mProject != null)
                                        {
                                            pref += '/' + mProject;
                                        }

                                        // Stored in the shared list; GetProjectList, GetFilters
                                        // and LibGetIssueList each filter it by its own flag.
                                        Exclusion add = new Exclusion();
                                        add.connection = pref;
                                        add.ignoreFilters = mFilters;
                                        add.ignoreItems = mItems;
                                        excludeList.Add(add);
                                    }
                                }
                                else
                                {
                                    // Any other child element makes the whole file invalid, with
                                    // the element name in the message.
                                    errorMsg = Constants.TFS_ERROR_32 + reader.Name;
                                    return 1;
                                }
                            }
                        }
                        catch (XmlException e)
                        {
                            // Malformed XML inside a connection reports the parser's own message.
                            errorMsg = e.Message;
                            return 1;
                        }

                        // Both name and URI are required; a connection missing either fails the
                        // whole parse rather than being skipped.
                        if (!isNameRead || !isUriRead)
                        {
                            errorMsg = Constants.TFS_ERROR_33;
                            return 1;
                        }
                        else
                        {
                            // Consumes the connection's end tag so ReadToFollowing continues from
                            // the next sibling.
                            reader.ReadEndElement();
                            // Bulk events are reported as unsupported for every connection read
                            // from the file.
                            server.supportsBulkEvents = 0;
                            Array.Resize(ref tempList, tempList.Length + 1);
                            tempList[tempList.Length - 1] = server;
                        }
                    }
                }
                catch (XmlException)
                {
                    // XML errors between connections, outside a connection's children, get this
                    // generic message.
                    errorMsg = Constants.TFS_ERROR_17 + Constants.TFS_ERROR_21;
                    return 1;
                }

                // The file is read a second time, so the source control section may appear before
                // or after the connection elements.
                reader.Close();
                try
                {
                    // Same fixed file name and the same resolver setting as the first pass.
                    reader = new XmlTextReader(Path.Combine(pluginDir, "sscmipmstfsconnections.xml"));
                    reader.XmlResolver = null;
                    reader.ReadStartElement(Constants.TFS_CONFIG_MSTFSCONFIG);
                    // Without this section the host and port stay null and links use the label
                    // form.
                    if (reader.ReadToFollowing(Constants.TFS_CONFIG_SCM_CONNECTION))
                    {
                        // The reader starts on the section element itself, whose name matches
                        // neither key, so Read steps into it; the loop then ends at the section's
                        // end tag.
                        while (reader.IsStartElement())
                        {
                            if (reader.Name.Equals(Constants.TFS_CONFIG_SCM_HOSTNAME))
                            {
                                // Values are trimmed; a later duplicate element overwrites an
                                // earlier one.
                                scmServerHostname = reader.ReadElementContentAsString().Trim();
                            }
                            else if (reader.Name.Equals(Constants.TFS_CONFIG_SCM_PORT))
                            {
                                scmServerPort = reader.ReadElementContentAsString().Trim();
                            }
                            else
                            {
                                // Unknown elements and the section's own start tag are stepped
                                // over one node at a time.
                                reader.Read();
                            }
                        }

                        // Both the hostname and the port are needed to build the links
                        if (scmServerHostname == null || scmServerPort == null || scmServerHostname.Length < 1 || scmServerPort.Length < 1)
                        {
                            // Having only one of the pair, or an empty value, means neither can be
                            // used, so both are cleared.
                            scmServerHostname = null;
                            scmServerPort = null;
                        }
                    }
                }
                catch (XmlException)
                {
                    // XML errors in this second pass are not fatal; only the host and port are
                    // dropped.
                    scmServerHostname = null;
                    scmServerPort = null;
                }
            }
            catch (InvalidCastException e)
            {
                // The catches below map common failure types to the messages the GUI shows; all of
                // them fail the parse.
                errorMsg = Constants.TFS_ERROR_2 + e.Message;
                return 1;
            }

            catch (XmlException)
            {
                // Reached for malformed XML before the connection loop, such as a wrong or missing
                // root element.
                errorMsg = Constants.TFS_ERROR_16 + Constants.TFS_ERROR_21;
                return 1;
            }

            catch (UriFormatException e)
            {
                // Includes the offending URI text when the exception carries it in its Data
                // collection.
                errorMsg = Constants.TFS_ERROR_3 + e.Message;
                if (e.Data["Uri"] != null)
                {
                    errorMsg += " - " + e.Data["Uri"];
                }
                return 1;
            }

            catch (FileNotFoundException)
            {
                // A missing file and a missing directory give the same message.
                errorMsg = Constants.TFS_ERROR_1;
                return 1;

            }

            catch (DirectoryNotFoundException)
            {
                errorMsg = Constants.TFS_ERROR_1;
                return 1;
            }

            catch (FileLoadException e)
            {
                errorMsg = Constants.TFS_ERROR_2 + e.Message;
                return 1;
            }

            catch (Exception e)
            {
                // Catches everything not handled above, including failures in building the path.
                errorMsg = Constants.TFS_ERROR_12 + e.Message;
                return 1;
            }

            finally
            {
                // Closes whichever reader is current, on success and on every return inside the
                // try.
                if (reader != null)
                {
                    reader.Close();
                }
            }

            // Per-server entries only; GetProjectList later replaces these with the expanded
            // collection and project list.
            connectionList = tempList;
            // A file with a valid root but no connection element is treated as a configuration
            // error.
            if (connectionList.Length == 0)
            {
                errorMsg = Constants.TFS_ERROR_20;
                return 1;
            }
            
            return 0;
        }

        /// <summary>
        /// Gets the list of filters from the server.
        /// </summary>
        /// <param name="login">The log-in credentials.</param>
        /// <param name="filters">The list of filters.</param>
        /// <param name="errorMsg">Error message</param>
        /// <returns>Success (0) or failure (1)</returns>
        static private int GetFilters(mSSCMIPConnectionContext login, ref string[] filters, ref string errorMsg)
        {
            // Supplies the project name that decides between collection-wide and single-project
            // listing.
            TFSConnectionStruct projectInfo;
            // Any connection failure message is already in errorMsg when null is returned.
            TfsTeamProjectCollection tpc = ConnectToServer(login, out projectInfo, ref errorMsg);
            if (tpc == null)
            {
                
                return 1;
            }

            WorkItemStore wis = new WorkItemStore(tpc);
            if (wis == null)
            {
                errorMsg = Constants.TFS_ERROR_6;
                return 1;
            }

            // Only exclusions with ignoreFilters set hide queries here.
            ArrayList exclusionList = new ArrayList();
            foreach (Exclusion exclusion in excludeList)
            {
                // An exclusion with ignoreFilters "false" still removes items in LibGetIssueList
                // if ignoreItems is set, but leaves its queries listed.
                if (exclusion.ignoreFilters)
                {
                    exclusionList.Add(exclusion.connection);
                }
            }

            // Names added here are the strings LibGetIssueList must reproduce to find the query
            // again.
            ArrayList filterList = new ArrayList();

            // An excluded connection still gets the single "all items" entry inserted below.
            if (!exclusionList.Contains(login.mConnection))
            {
                // Collection-level connection: queries from every project not excluded are listed.
                if (projectInfo.projectName == null)
                {
                    foreach (Project item in wis.Projects)
                    {
                        // Key is the connection string plus "/" plus the project name, the same
                        // form LibGetIssueList uses for items.
                        if (!exclusionList.Contains(login.mConnection + '/' + item.Name))
                        {
                            foreach (StoredQuery query in item.StoredQueries)
                            {
                                string name = query.Name;
                                // The same three replacements as in LibGetIssueList; changing one
                                // side without the other breaks the lookup.
                                name = name.Replace("«", "");
                                name = name.Replace("» ", "/");
                                name = name.Replace("⁄", "/");
                                // Prefixed with the project in parentheses, for example "(Proj)
                                // Shared/Bugs", so equally named queries in different projects
                                // stay distinct.
                                filterList.Add("(" + item.Name + ") " + name);
                            }
                        }
                    }
                }
                else
                {
                    // Project-level connection: names are listed without a prefix, and no
                    // per-project exclusion is checked.
                    Project item = wis.Projects[projectInfo.projectName];
                    foreach (StoredQuery query in item.StoredQueries)
                    {
                        string name = query.Name;
                        name = name.Replace("«", "");
                        name = name.Replace("» ", "/");
                        name = name.Replace("⁄", "/");
                        // LibGetIssueList rebuilds this unprefixed form for project-level
                        // connections.
                        filterList.Add(name);
                    }
                }
            }

            // The "all items" pseudo-filter always comes first, ahead of the server's stored
            // queries.
            filterList.Insert(0, Constants.TFS_QUERY_ALL_NAME);
            // Typed conversion so the result can be returned as string[].
            filters = (string[])filterList.ToArray(typeof(string));
            return 0;
        }
        /// <summary>
        /// Connects to a given project on the server.
        /// </summary>
        /// <param name="conDetails">Log-in credentials.</param>
        /// <param name="errorMsg">Error message.</param>
        /// <returns>Returns a handle to the team project if successful, returns null otherwise.</returns>
        private static TfsTeamProjectCollection ConnectToServer(mSSCMIPConnectionContext conDetails, ref string errorMsg)
        {
            // TFSConnectionStruct is a reference type here, so null marks "no match found".
            TFSConnectionStruct projectInfo = null;
            // If we didn't cache data on the project list or user selections
            if (connectionList == null)
            {
                // Get data on project list and server options
                if (GetProjectList(conDetails, ref errorMsg) == 1)
                {
                    // The connection list loads on first use only, and later calls reuse what is
                    // cached in connectionList.
                    return null;
                }
            }

            // Find login information
            for (int i = 0; i < connectionList.Length; i++)
            {
                // Rebuilds the same key LibGetConnectionList exported, e.g. "Main/Coll" or
                // "Main/Coll/Proj".
                string connection = connectionList[i].connectionName + '/';
                connection += connectionList[i].collectionName;

                if (connectionList[i].projectName != null)
                {
                    connection += '/' + connectionList[i].projectName;
                }

                // Exact, case-sensitive comparison; the first matching entry wins.
                if (connection.Equals(conDetails.mConnection))
                {
                    projectInfo = connectionList[i];
                    break;
                }
            }

            // The string matched no cached entry, for example an entry the user once chose that is
            // now excluded or gone.
            if (projectInfo == null)
            {
                errorMsg = Constants.TFS_ERROR_4 + " ("
                         + conDetails.mConnection + ')';
                return null;
            }

            // Credentials come from the caller's context, not from the config file.
            NetworkCredential netCred   = new NetworkCredential(conDetails.mUsername, conDetails.mPassword);
            // The collection address is the server URI text plus "/" plus the collection name; a
            // project-level entry still connects at collection level.
            TfsTeamProjectCollection tpc = new TfsTeamProjectCollection(new Uri(projectInfo.serverUri.ToString() + '/' + projectInfo.collectionName), netCred);

            try
            {
                // Authentication is forced here so bad credentials or an unreachable server fail
                // now, with a message naming the user or server.
                tpc.Authenticate();
            }
            catch (TeamFoundationServerUnauthorizedException e)
            {
                // Unauthorized errors name the user but not the server.
                errorMsg = Constants.TFS_ERROR_5 + e.Message + " (" + conDetails.mUsername + ')';
                return null;
            }
            catch (WebException e)
            {
                // Network-level errors report only the exception text.
                errorMsg = Constants.TFS_ERROR_5 + e.Message;
                return null;
            }
            catch (Exception)
            {
                // Any other failure names the connection, user and server URI.
                errorMsg = Constants.TFS_ERROR_5 
                         + projectInfo.connectionName + " (" + conDetails.mUsername + '@' + projectInfo.serverUri + ")";
                return null;
            }

            // Checked even when Authenticate returned normally, as a second guard before the
            // handle is used.
            if (tpc.HasAuthenticated == false)
            {
                errorMsg = Constants.TFS_ERROR_5 
                         + projectInfo.connectionName + " (" + conDetails.mUsername + '@' + projectInfo.serverUri + ")";
                return null;
            }

            return tpc;
        }

        /// <summary>
        /// Connects to a given project on the server.
        /// </summary>
        /// <param name="conDetails">Log-in credentials.</param>
        /// <param name="projectInfo">The connection information of the project.</param>
        /// <param name="errorMsg">Error message.</param>
        /// <returns>Returns a handle to the team project collection if successful, returns null otherwise.</returns>
        private static TfsTeamProjectCollection ConnectToServer(mSSCMIPConnectionContext conDetails, out TFSConnectionStruct projectInfo, ref string errorMsg)
        {
            // Same lookup and authentication as the overload above; projectInfo is assigned only
            // at the very end.
            TFSConnectionStruct project = null;
            // An out parameter must be assigned on every path, so it is set to null first and
            // stays null on every failure.
            projectInfo = null;
            // If we didn't cache data on the project list or user selections
            if (connectionList == null)
            {
                // Get data on project list and server options
                if (GetProjectList(conDetails, ref errorMsg) == 1)
                {
                    return null;
                }
            }

            // Find login information
            for (int i = 0; i < connectionList.Length; i++)
            {
                string connection = connectionList[i].connectionName + '/';
                connection += connectionList[i].collectionName;

                if (connectionList[i].projectName != null)
                {
                    connection += '/' + connectionList[i].projectName;
                }

                if (connection.Equals(conDetails.mConnection))
                {
                    project = connectionList[i];
                    break;
                }
            }

            // Same "not configured" message as the other overload.
            if (project == null)
            {
                errorMsg = Constants.TFS_ERROR_4 + " ("
                         + conDetails.mConnection + ')';
                return null;
            }

            NetworkCredential netCred = new NetworkCredential(conDetails.mUsername, conDetails.mPassword);
            // Collection URL built the same way as in the other overload.
            TfsTeamProjectCollection tpc = new TfsTeamProjectCollection(new Uri(project.serverUri.ToString() + '/' + project.collectionName), netCred);

            try
            {
                tpc.Authenticate();
            }
            catch (TeamFoundationServerUnauthorizedException e)
            {
                errorMsg = Constants.TFS_ERROR_5 + e.Message + " (" + conDetails.mUsername + ')';
                return null;
            }
            catch (WebException e)
            {
                errorMsg = Constants.TFS_ERROR_5 + e.Message;
                return null;
            }
            catch (Exception)
            {
                errorMsg = Constants.TFS_ERROR_5
                         + project.connectionName + " (" + conDetails.mUsername + '@' + project.serverUri + ")";
                return null;
            }

            if (tpc.HasAuthenticated == false)
            {
                errorMsg = Constants.TFS_ERROR_5
                         + project.connectionName + " (" + conDetails.mUsername + '@' + project.serverUri + ")";
                return null;
            }

            // Only a fully authenticated connection exposes its entry to the caller.
            projectInfo = project;
            return tpc;
        }

        /// <summary>
        /// Escapes a value that is inserted into a work item query as a string literal
        /// </summary>
        /// <param name="value">The value to escape</param>
        /// <returns>The escaped value</returns>
        private static string EscapeQueryValue(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted query literal: "it's"
            // becomes "it''s"; null passes through unchanged.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Constructs a generic issue object
        /// </summary>
        /// <param name="item">The WorkItem object</param>
        /// <returns>The issue object</returns>
        private static mSSCMIPIssue GetIssue(WorkItem item)
        {
            // The same field mapping as the flat query branch of LibGetIssueList, with the bare
            // numeric ID.
            mSSCMIPIssue issue = new mSSCMIPIssue();
            issue.mIssueId = item.Id.ToString();
            issue.mType = item.Type.Name;
            issue.mSummary = item.Title;
            issue.mDescription = item.Description;
            issue.mStatus = item.State;
            issue.bUserCanAttach = 1;
            // Permissions are reported as granted without checking the server.
            issue.bUserCanFix = 1;
            return issue;
        }

        /// <summary>
        /// Gets custom fields from a work item
        /// </summary>
        /// <param name="wis">WorkItemStore object</param>
        /// <param name="issueId">The ID of a work item</param>
        /// <param name="readOnly">Flag that decides if it will return all fields or just editable ones</param>
        /// <param name="errorMsg">Error message</param>
        /// <returns>The list of custom fields, or null on failure</returns>
        private static mSSCMIPCustomField[] GetCustomFields(WorkItemStore wis, string issueId, bool readOnly, ref string errorMsg)
        {
            // Accepts "a->b" IDs; on failure ParseItemId has already set the message.
            int workItemID = TFSUtil.ParseItemId(issueId, ref errorMsg);
            if (workItemID == -1)
            {
                return null;
            }

            // A null result is treated the same as the item not existing.
            WorkItem item = null;
            try
            {
                item = wis.GetWorkItem(workItemID);
            }

            catch (ArgumentOutOfRangeException)
            {
                errorMsg = Constants.TFS_ERROR_23;
                return null;
            }

            catch (DeniedOrNotExistException)
            {
                errorMsg = Constants.TFS_ERROR_9;
                return null;
            }

            if (item == null)
            {
                errorMsg = Constants.TFS_ERROR_9;
                return null;
            }
            
            // Grows one slot per accepted field; readOnly adds two more at the end.
            mSSCMIPCustomField[] mcust = new mSSCMIPCustomField[0];
            // Maps field reference name to the label shown on the work item form; only fields with
            // a form control end up in the result.
            Dictionary<string, string> labels = new Dictionary<string, string>();
            try
            {
                // Read the field labels from the layout of the work item form
                UTF8Encoding encoding = new UTF8Encoding();
                // The form layout XML string is encoded as UTF-8 bytes and read from memory.
                XmlTextReader formReader = new XmlTextReader(new MemoryStream(encoding.GetBytes(item.DisplayForm)));
                // No resolver, so references in the form XML are not fetched.
                formReader.XmlResolver = null;
                // Each Control element anywhere in the layout is examined, whatever its nesting.
                while (formReader.ReadToFollowing("Control"))
                {
                    // Reset per control, so one control's attributes never combine with another's.
                    string fieldName = null;
                    string label = null;
                    // Attribute reading stops once both values are known, so the rest of that
                    // control's attributes are skipped.
                    while (formReader.MoveToNextAttribute() && (fieldName == null || label == null))
                    {
                        if (formReader.Name.Equals("FieldName"))
                        {
                            fieldName = formReader.Value;
                        }
                        else if (formReader.Name.Equals("Label"))
                        {
                            label = formReader.Value;
                            // Every "&" is removed from the label, so "&Title:" becomes "Title:".
                            label = label.Replace("&", "");
                        }
                    }
                    // If several controls show the same field, the first label found is kept.
                    if (fieldName != null && label != null && !labels.ContainsKey(fieldName))
                    {
                        labels.Add(fieldName, label);
                    }
                }
                // Closed here on success; the catch paths below return without reaching this line.
                formReader.Close();
            }
            catch (XmlException e)
            {
                // A malformed form layout fails the whole field list rather than returning fields
                // without labels.
                errorMsg = Constants.TFS_ERROR_2 + e.Message;
                return null;
            }
            catch (UriFormatException e)
            {
                errorMsg = Constants.TFS_ERROR_3 + e.Message + " - " + e.Data["Uri"];
                return null;
            }

            // Fields are taken in the item's own field order; those without a form label are
            // skipped.
            foreach (Field field in item.Fields)
            {
                // The definition's FieldType chooses the control type below.
                FieldDefinition definition = field.FieldDefinition;
                // The label is written straight into mDisplayName through the out argument of
                // TryGetValue.
                mSSCMIPCustomField custField = new mSSCMIPCustomField();
                if (!labels.TryGetValue(field.ReferenceName, out custField.mDisplayName))
                {
                    continue;
                }
                // The reference name is the key ModifyFields uses later to find the field again.
                custField.mFieldId = field.ReferenceName;

                // Display mode drops the five core fields that GetIssue already reports
                // separately. In edit mode, non-editable fields are skipped except System.Reason,
                // which gets its own state-by-state list below.
                if (readOnly)
                {
                    if (custField.mFieldId.Equals("System.Title") || custField.mFieldId.Equals("System.Id") ||
                        custField.mFieldId.Equals("System.WorkItemType") || custField.mFieldId.Equals("System.State") ||
                        custField.mFieldId.Equals("System.Description"))
                    {
                        continue;
                    }
                }
                else if (!field.ReferenceName.Equals("System.Reason") && !field.IsEditable)
                {
                    // Skips fields the user cannot change in edit mode.
                    continue;
                }

                // Each supported type gets a control kind and a value list; unsupported types
                // become null and are left out.
                switch (definition.FieldType)
                {
                    // Boolean fields become a True/False dropdown; ModifyFields parses the chosen
                    // text with bool.Parse.
                    case FieldType.Boolean:
                        custField.eType = mSSCMIPCustomFieldType.eDropdown;
                        custField.numOfFieldValues = 2;
                        mSSCMIPCustomFieldValue[] boolValues = new mSSCMIPCustomFieldValue[2];
                        boolValues[0] = new mSSCMIPCustomFieldValue();
                        boolValues[1] = new mSSCMIPCustomFieldValue();
                        boolValues[0].mDisplayValue = "True";
                        boolValues[0].mValueId = "True";
                        boolValues[1].mDisplayValue = "False";
                        boolValues[1].mValueId = "False";
                        // With a value, the matching entry is marked selected; with no value, a
                        // blank entry is put first, making three choices.
                        if (field.Value != null)
                        {
                            if ((bool)field.Value)
                            {
                                boolValues[0].bSelected = 1;
                                boolValues[1].bSelected = 0;
                            }
                            else
                            {
                                boolValues[0].bSelected = 0;
                                boolValues[1].bSelected = 1;
                            }
                        }
                        else
                        {
                            // The blank entry gives the user a way to leave the field unset;
                            // ModifyFields skips a blank choice unless the field is required.
                            mSSCMIPCustomFieldValue[] boolWithBlank = new mSSCMIPCustomFieldValue[3];
                            boolWithBlank[0] = new mSSCMIPCustomFieldValue();
                            boolWithBlank[0].mDisplayValue = "";
                            boolWithBlank[0].mValueId = "";
                            boolWithBlank[1] = boolValues[0];
                            boolWithBlank[2] = boolValues[1];
                            boolValues = boolWithBlank;
                            // Count goes from 2 to 3 to match the three-entry array.
                            custField.numOfFieldValues++;
                        }
                        custField.aCustomFieldValues = boolValues;
                        break;
                    // Dates are shown as UTC text in the layout yyyy-MM-ddTHH:mm:ss, which
                    // ModifyFields reads back by fixed positions.
                    case FieldType.DateTime:
                        // Limited date fields become a dropdown of the allowed values; other date
                        // fields become a single date entry.
                        if (field.IsLimitedToAllowedValues)
                        {
                            custField.eType = mSSCMIPCustomFieldType.eDropdown;
                            custField.numOfFieldValues = (uint)field.AllowedValues.Count;
                            custField.aCustomFieldValues = new mSSCMIPCustomFieldValue[field.AllowedValues.Count];
                            // Tracks whether the current value matched an allowed date; if none
                            // matched, a blank selected entry is added in front.
                            bool dateSelected = false;
                            IEnumerator dateItr = field.AllowedValues.GetEnumerator();
                            for (int v = 0; v < field.AllowedValues.Count; v++)
                            {
                                dateItr.MoveNext();
                                DateTime allowedDate = (DateTime)dateItr.Current;
                                custField.aCustomFieldValues[v] = new mSSCMIPCustomFieldValue();
                                // Display text and value ID are the same formatted UTC string.
                                custField.aCustomFieldValues[v].mDisplayValue = allowedDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss");
                                custField.aCustomFieldValues[v].mValueId = allowedDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss");
                                if (field.Value != null)
                                {
                                    // The comparison uses the DateTime values, not the formatted
                                    // text.
                                    if (allowedDate.Equals(field.Value))
                                    {
                                        custField.aCustomFieldValues[v].bSelected = 1;
                                        dateSelected = true;
                                    }
                                    else
                                    {
                                        custField.aCustomFieldValues[v].bSelected = 0;
                                    }
                                }
                                else
                                {
                                    custField.aCustomFieldValues[v].bSelected = 0;
                                }
                            }
                            // No current value, or one outside the allowed list, leads to a blank
                            // entry that is selected by default.
                            if (!dateSelected)
                            {
                                // The new array is one longer; the existing entries are copied to
                                // start at index 1.
                                mSSCMIPCustomFieldValue[] dateWithBlank = new mSSCMIPCustomFieldValue[custField.aCustomFieldValues.Length + 1];
                                dateWithBlank[0] = new mSSCMIPCustomFieldValue();
                                dateWithBlank[0].bSelected = 1;
                                dateWithBlank[0].mDisplayValue = "";
                                dateWithBlank[0].mValueId = "";
                                custField.aCustomFieldValues.CopyTo(dateWithBlank, 1);
                                custField.aCustomFieldValues = dateWithBlank;
                                custField.numOfFieldValues++;
                            }
                        }
                        else
                        {
                            // Free date field: one value, always selected.
                            custField.eType = mSSCMIPCustomFieldType.eDateTime;
                            custField.numOfFieldValues = 1;
                            custField.aCustomFieldValues = new mSSCMIPCustomFieldValue[1];
                            custField.aCustomFieldValues[0] = new mSSCMIPCustomFieldValue();
                            DateTime dateValue;
                            // An empty date field is shown with the current local time converted
                            // to UTC, so saving unchanged would fill it in.
                            if (field.Value == null)
                            {
                                dateValue = DateTime.Now;
                            }
                            else
                            {
                                dateValue = (DateTime)field.Value;
                            }
                            // The format's fixed positions are year 0–3, month 5–6, day 8–9, hour
                            // 11–12, minute 14–15 and second 17–18.
                            custField.aCustomFieldValues[0].mDisplayValue = dateValue.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss");
                            custField.aCustomFieldValues[0].mValueId = dateValue.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss");
                            custField.aCustomFieldValues[0].bSelected = 1;
                        }
                        break;
                    // Text and number types share one path: reason list, limited dropdown or free
                    // text field.
                    case FieldType.String:
                    case FieldType.Integer:
                    case FieldType.PlainText:
                    case FieldType.Double:
                        // System.Reason lists reasons for every state, because the valid reasons
                        // depend on the state being moved to.
                        if (field.ReferenceName.Equals("System.Reason"))
                        {
                            // The first entry is the current reason, selected, so leaving the
                            // choice alone keeps the reason.
                            custField.eType = mSSCMIPCustomFieldType.eDropdown;
                            custField.aCustomFieldValues = new mSSCMIPCustomFieldValue[1];
                            custField.aCustomFieldValues[0] = new mSSCMIPCustomFieldValue();
                            custField.aCustomFieldValues[0].mDisplayValue = field.Value.ToString();
                            custField.aCustomFieldValues[0].mValueId = custField.aCustomFieldValues[0].mDisplayValue;
                            custField.aCustomFieldValues[0].bSelected = 1;

                            // List the reasons allowed for each state
                            IEnumerator stateItr = item.Fields[CoreField.State].AllowedValues.GetEnumerator();
                            // Index 0 already holds the current reason, so per-state reasons start
                            // at 1.
                            int valueIndex = 1;
                            // Edit mode is needed to assign trial states; each trial is undone by
                            // Reset.
                            item.PartialOpen();
                            while (stateItr.MoveNext())
                            {
                                // Setting the state changes which reasons the store allows, and
                                // the next line reads that list.
                                item[CoreField.State] = stateItr.Current.ToString();
                                AllowedValuesCollection reasons = item.Fields[CoreField.Reason].AllowedValues;
                                // The array grows by exactly this state's reason count before they
                                // are filled.
                                Array.Resize(ref custField.aCustomFieldValues, custField.aCustomFieldValues.Length + reasons.Count);
                                IEnumerator reasonItr = reasons.GetEnumerator();
                                while (reasonItr.MoveNext())
                                {
                                    custField.aCustomFieldValues[valueIndex] = new mSSCMIPCustomFieldValue();
                                    // Display shows the state and reason, e.g. "(Resolved) Fixed",
                                    // while the value ID keeps only "Fixed", which is what
                                    // ModifyFields assigns.
                                    custField.aCustomFieldValues[valueIndex].mDisplayValue = "(" + stateItr.Current.ToString() + ") " + reasonItr.Current.ToString();
                                    custField.aCustomFieldValues[valueIndex].mValueId = reasonItr.Current.ToString();
                                    custField.aCustomFieldValues[valueIndex].bSelected = 0;
                                    valueIndex++;
                                }
                                // Reset after each state, so the next state is tried from the
                                // original values.
                                item.Reset();
                            }
                            // Count taken from the final length: 1 plus the reasons listed under
                            // every state.
                            custField.numOfFieldValues = (uint)custField.aCustomFieldValues.Length;
                        }
                        else if (field.IsLimitedToAllowedValues)
                        {
                            // Limited values become a dropdown with the current value, compared as
                            // text, marked selected.
                            custField.eType = mSSCMIPCustomFieldType.eDropdown;
                            custField.numOfFieldValues = (uint)field.AllowedValues.Count;
                            custField.aCustomFieldValues = new mSSCMIPCustomFieldValue[field.AllowedValues.Count];
                            bool valueSelected = false;
                            IEnumerator valueItr = field.AllowedValues.GetEnumerator();
                            for (int v = 0; v < field.AllowedValues.Count; v++)
                            {
                                valueItr.MoveNext();
                                custField.aCustomFieldValues[v] = new mSSCMIPCustomFieldValue();
                                custField.aCustomFieldValues[v].mDisplayValue = valueItr.Current.ToString();
                                custField.aCustomFieldValues[v].mValueId = valueItr.Current.ToString();
                                if (field.Value != null)
                                {
                                    // Compared by ToString text, so numbers match by their string
                                    // form.
                                    if (custField.aCustomFieldValues[v].mDisplayValue.Equals(field.Value.ToString()))
                                    {
                                        custField.aCustomFieldValues[v].bSelected = 1;
                                        valueSelected = true;
                                    }
                                    else
                                    {
                                        custField.aCustomFieldValues[v].bSelected = 0;
                                    }
                                }
                                else
                                {
                                    custField.aCustomFieldValues[v].bSelected = 0;
                                }
                            }
                            // If nothing matched, a selected blank entry goes first, as for dates.
                            if (!valueSelected)
                            {
                                mSSCMIPCustomFieldValue[] valueWithBlank = new mSSCMIPCustomFieldValue[custField.aCustomFieldValues.Length + 1];
                                valueWithBlank[0] = new mSSCMIPCustomFieldValue();
                                valueWithBlank[0].bSelected = 1;
                                valueWithBlank[0].mDisplayValue = "";
                                valueWithBlank[0].mValueId = "";
                                custField.aCustomFieldValues.CopyTo(valueWithBlank, 1);
                                custField.aCustomFieldValues = valueWithBlank;
                                custField.numOfFieldValues++;
                            }
                        }
                        else
                        {
                            // Unlimited values become a single text field holding the current
                            // value as text.
                            custField.eType = mSSCMIPCustomFieldType.eTextfield;
                            custField.numOfFieldValues = 1;
                            custField.aCustomFieldValues = new mSSCMIPCustomFieldValue[1];
                            custField.aCustomFieldValues[0] = new mSSCMIPCustomFieldValue();
                            custField.aCustomFieldValues[0].bSelected = 1;
                            // With no value, the display is blank; ModifyFields then skips the
                            // field unless it is required.
                            if (field.Value != null)
                            {
                                custField.aCustomFieldValues[0].mDisplayValue = field.Value.ToString();
                                custField.aCustomFieldValues[0].mValueId = field.Value.ToString();
                            }
                            else
                            {
                                // A blank display is paired with value ID "0".
                                custField.aCustomFieldValues[0].mDisplayValue = "";
                                custField.aCustomFieldValues[0].mValueId = "0";
                            }
                        }
                        break;
                    // HTML fields are passed as one raw value; a null value becomes an empty
                    // string through Convert.ToString.
                    case FieldType.Html:
                        custField.eType = mSSCMIPCustomFieldType.eHTMLField;
                        custField.numOfFieldValues = 1;
                        custField.aCustomFieldValues = new mSSCMIPCustomFieldValue[1];
                        custField.aCustomFieldValues[0] = new mSSCMIPCustomFieldValue();
                        custField.aCustomFieldValues[0].bSelected = 1;
                        custField.aCustomFieldValues[0].mDisplayValue = Convert.ToString(field.Value);
                        // "html" is a fixed marker in the ID; ModifyFields assigns the display
                        // text for string-typed fields.
                        custField.aCustomFieldValues[0].mValueId = "html";
                        break;
                    // History is left out of the display set, and in the edit set it is an empty
                    // text field for a new entry.
                    case FieldType.History:
                        if (readOnly)
                        {
                            custField = null;
                        }
                        else
                        {
                            custField.eType = mSSCMIPCustomFieldType.eTextfield;
                            custField.numOfFieldValues = 1;
                            custField.aCustomFieldValues = new mSSCMIPCustomFieldValue[1];
                            custField.aCustomFieldValues[0] = new mSSCMIPCustomFieldValue();
                            custField.aCustomFieldValues[0].bSelected = 1;
                            custField.aCustomFieldValues[0].mDisplayValue = "";
                            // The marker ID "History" identifies the entry; the text assigned is
                            // the display value the user entered.
                            custField.aCustomFieldValues[0].mValueId = "History";
                        }
                        break;
                    // Other field types are not offered in either mode.
                    default:
                        custField = null;
                        break;
                }

                // Null means the type branch chose to leave the field out.
                if (custField != null)
                {
                    Array.Resize(ref mcust, mcust.Length + 1);
                    mcust[mcust.Length - 1] = custField;
                }
            }

            //Add links and attachments here.
            if (readOnly)
            {
                // Display mode appends two read-only HTML pseudo-fields after the real ones, Links
                // first, then Attachments.
                mSSCMIPCustomField links = new mSSCMIPCustomField();
                links.mDisplayName = "Links:";
                links.mFieldId = "Links";
                links.eType = mSSCMIPCustomFieldType.eHTMLField;
                links.numOfFieldValues = 1;
                links.aCustomFieldValues = new mSSCMIPCustomFieldValue[1];
                links.aCustomFieldValues[0] = new mSSCMIPCustomFieldValue();
                links.aCustomFieldValues[0].bSelected = 1;
                // Passing the store lets related work items be shown with type and title; a null
                // old-link list means every link is listed.
                links.aCustomFieldValues[0].mDisplayValue = TFSUtil.GetLinkTable(wis, item.Links.GetEnumerator(), null);
                links.aCustomFieldValues[0].mValueId = "html";

                mSSCMIPCustomField attachments = new mSSCMIPCustomField();
                attachments.mDisplayName = "Attachments:";
                attachments.mFieldId = "Attachments";
                attachments.eType = mSSCMIPCustomFieldType.eHTMLField;
                attachments.numOfFieldValues = 1;
                attachments.aCustomFieldValues = new mSSCMIPCustomFieldValue[1];
                attachments.aCustomFieldValues[0] = new mSSCMIPCustomFieldValue();
                attachments.aCustomFieldValues[0].bSelected = 1;
                // With a null old-attachment list every attachment is listed; an item with none
                // gives an empty string.
                attachments.aCustomFieldValues[0].mDisplayValue = TFSUtil.GetAttachmentTable(item.Attachments.GetEnumerator(), null);
                attachments.aCustomFieldValues[0].mValueId = "html";

                // Both pseudo-fields are added even when their HTML is empty.
                Array.Resize(ref mcust, mcust.Length + 2);
                mcust[mcust.Length - 2] = links;
                mcust[mcust.Length - 1] = attachments;
            }

            // Clean up
            item.Close();
            // The item is closed just above before the result is returned.
            return mcust;
        }

        /// <summary>
        /// Returns the list of hyperlinks in HTML format
        /// </summary>
        /// <param name="wis">The WorkItemStore object used to look up linked work items</param>
        /// <param name="linkItr">Iterator to the list of links in the work item</param>
        /// <param name="oldLinks">The list of older links in the work item</param>
        /// <returns>A single HTML string containing the table of links</returns>
        private static string GetLinkTable(WorkItemStore wis, IEnumerator linkItr, LinkCollection oldLinks)
        {
            // Built by string concatenation: opening table markup, header row, one row per link,
            // closing markup.
            string retVal = "";
            // Table markup comes from Constants; the header row widths add up to 100%.
            retVal += Constants.TFS_TABLE;
            retVal += "<tr><td width=10% bgcolor=#d9d9df>Link Type</td>" +
                        "<td width=40% bgcolor=#d9d9df>Work Item</td>" +
                        "<td width=50% bgcolor=#d9d9df>Comment</td></tr>";

            // Counts rows written, so an item with no qualifying links returns "" rather than an
            // empty table.
            int count = 0;

            // Copy new links into link table
            while (linkItr.MoveNext())
            {
                // Each enumerated element is cast to Link; the row layout depends on its exact
                // runtime type.
                Link curLink = (Link)linkItr.Current;

                // Ignore previously existing links
                if (oldLinks == null || (oldLinks != null && !oldLinks.Contains(curLink)))
                {
                    // Only links absent from oldLinks are written; a null oldLinks writes every
                    // link.
                    retVal += HandleLink(wis, curLink);
                    count++;
                }
            }
            retVal += Constants.TFS_TABLE_CLOSE;

            // A header with no rows is replaced by an empty string.
            if (count == 0)
            {
                retVal = "";
            }

            return retVal;
        }

        /// <summary>
        /// Returns a single HTML row containing the formatted details of a Link
        /// </summary>
        /// <param name="wis">The WorkItemStore object used to look up linked work items</param>
        /// <param name="l">The hyperlink object</param>
        /// <returns>An HTML table row</returns>
        private static string HandleLink(WorkItemStore wis, Link l)
        {
            // Each row has three cells, a link type and a target cell chosen by link class, then
            // the comment.
            string retVal = "<tr>";

            // Work Item Hyperlink
            if (l.GetType() == typeof(Hyperlink))
            {
                // Hyperlink rows show the location text, HTML-encoded, both as the link target and
                // the visible text.
                string location = ((Hyperlink)l).Location;

                if (location.StartsWith("http://sscm://"))
                {
                    location = location.Substring(7);
                }
                // Encoding guards both the attribute value and the link text against characters
                // such as quotes and angle brackets in paths.
                string encodedLocation = WebUtility.HtmlEncode(location);
                retVal += "<td>Hyperlink</td><td><a href=\"" + encodedLocation + "\">" + encodedLocation + "</a></td>";
            }
            // External Hyperlink
            else if (l.GetType() == typeof(ExternalLink))
            {
                // External links show the artifact link type name and the linked artifact URI.
                retVal += "<td>" + WebUtility.HtmlEncode(l.ArtifactLinkType.Name) + "</td><td>" + WebUtility.HtmlEncode(((ExternalLink)l).LinkedArtifactUri) + "</td>";
            }
            // Related Work Item
            else if (l.GetType() == typeof(RelatedLink))
            {
                // Related links show the link end name, such as a parent or child label supplied
                // by the server.
                retVal += "<td>" + WebUtility.HtmlEncode(((RelatedLink)l).LinkTypeEnd.Name) + "</td><td>";
                // With a store, the linked item is fetched so its type and title can be shown;
                // without one only its ID is shown.
                if (wis != null)
                {
                    // One server lookup per related link, so items with many links cost one
                    // request each.
                    WorkItem work = wis.GetWorkItem(((RelatedLink)l).RelatedWorkItemId);
                    retVal += "(" + WebUtility.HtmlEncode(work.Type.Name) + ") " + ((RelatedLink)l).RelatedWorkItemId + ": " + WebUtility.HtmlEncode(Convert.ToString(work[CoreField.Title]));
                }
                else
                {
                    // Fallback with only the numeric ID.
                    retVal += ((RelatedLink)l).RelatedWorkItemId;
                }
                retVal += "</td>";
            }
            // Work Item Link
            else if (l.GetType() == typeof(WorkItemLink))
            {
                // Work item links show "source->target", with the arrow written as an escaped
                // entity.
                retVal += "<td>" + WebUtility.HtmlEncode(((WorkItemLink)l).LinkTypeEnd.Name) + "</td><td>" + ((WorkItemLink)l).SourceId + "-&gt;";
                if (wis != null)
                {
                    // The target item is fetched for its type and title, as for related links.
                    WorkItem work = wis.GetWorkItem(((WorkItemLink)l).TargetId);
                    retVal += "(" + WebUtility.HtmlEncode(work.Type.Name) + ") " + ((WorkItemLink)l).TargetId + ": " + WebUtility.HtmlEncode(Convert.ToString(work[CoreField.Title]));
                }
                else
                {
                    retVal += ((WorkItemLink)l).TargetId;
                }
                retVal += "</td>";
            }
            else
            {
                // Any other link class falls back to its artifact type name and ToString text.
                retVal += "<td>" + WebUtility.HtmlEncode(l.ArtifactLinkType.Name) + "</td><td>" + WebUtility.HtmlEncode(l.ToString()) + "</td>";
            }

            // Every row ends with the encoded link comment, which for sscm links holds the version
            // text.
            retVal += "<td>" + WebUtility.HtmlEncode(l.Comment) + "</td></tr>";

            return retVal;
        }

        /// <summary>
        /// Returns the list of attachements in HTML format
        /// </summary>
        /// <param name="attachItr">Iterator to the list of attachments in the work item</param>
        /// <param name="oldAttach">The list of older attachments in the work item</param>
        /// <returns>A single HTML string containing the table of attachments</returns>
        private static string GetAttachmentTable(IEnumerator attachItr, AttachmentCollection oldAttach)
        {
            // Same pattern as GetLinkTable: table opening, header, one row per new attachment,
            // closing.
            string retVal = "";

            retVal += Constants.TFS_TABLE;
            retVal += "<tr><td width=40% bgcolor=#d9d9df>File Name</td>" +
                        "<td width=10% bgcolor=#d9d9df>Size</td>" +
                        "<td width=50% bgcolor=#d9d9df>Comment</td></tr>";

            // Returns "" when no attachment qualifies, so an empty table is never shown.
            int count = 0;

            // Copy new attachments into attachment table
            while (attachItr.MoveNext())
            {
                // Each enumerated element is cast to Attachment.
                Attachment curAttach = (Attachment)attachItr.Current;

                // Ignore previously existing attachments
                if (oldAttach == null || (oldAttach != null && !oldAttach.Contains(curAttach)))
                {
                    // File name and comment are HTML-encoded; the size cell is plain text.
                    retVal += "<tr><td>" + WebUtility.HtmlEncode(curAttach.Name) + "</td><td>";
                    // Size in bytes, shown in the largest unit below 1024 and truncated toward
                    // zero.
                    long size = curAttach.Length;
                    // Under 1024 bytes the raw count is shown with "Bytes" and no space, e.g.
                    // "512Bytes".
                    if (size < 1024)
                    {
                        retVal += size + "Bytes";
                    }
                    else if ((size / 1024) < 1024)
                    {
                        // Kilobytes are truncated, not rounded: 1536 bytes gives 1.5 and then
                        // "1kB".
                        retVal += (long)(size / 1024.0) + "kB";
                    }
                    else if ((size / 1024.0 / 1024.0) < 1024)
                    {
                        // 5,242,880 bytes is 5120 kB, which is not under 1024, so it shows as
                        // "5MB".
                        retVal += (long)(size / 1024.0 / 1024.0) + "MB";
                    }
                    else
                    {
                        // Anything of 1024 MB or more is shown in whole gigabytes.
                        retVal += (long)(size / 1024.0 / 1024.0 / 1024.0) + "GB";
                    }
                    // Comment cell closes the row.
                    retVal += "</td><td>" + WebUtility.HtmlEncode(curAttach.Comment) + "</td></tr>";
                    count++;
                }
            }
            retVal += Constants.TFS_TABLE_CLOSE;

            // With no rows, the header and table markup are discarded.
            if (count == 0)
            {
                retVal = "";
            }

            return retVal;
        }

        /// <summary>
        /// Sets custom fields to user-input values
        /// </summary>
        /// <param name="item">The WorkItem object to be modified</param>
        /// <param name="issueAttachments">The list of fields to modify</param>
        /// <param name="index">The index of the fields in the above array</param>
        /// <param name="errorMsg">Error message</param>
        /// <returns>Success (0) or failure (1)</returns>
        private static int ModifyFields(WorkItem item, mSSCMIPIssueAttachment[] issueAttachments, int index, ref string errorMsg)
        {
            // Walks the list from last entry to first, so fields are assigned in the reverse of
            // the order GetCustomFields produced.
            for (int i = (int)(issueAttachments[index].numOfWorkflows - 1); i >= 0; i--)
            {
                // Fields the item lacks are skipped without error; this can happen when the list
                // was built from a different item.
                if (item.Fields.Contains(issueAttachments[index].aCustomWorkflows[i].mFieldId))
                {
                    // Kept for comparing the current value and assigning the new one. In
                    // selectedId, -1 means nothing was selected, -2 means skip this field, and 0
                    // or more indexes the value to apply.
                    Field curFld = item.Fields[issueAttachments[index].aCustomWorkflows[i].mFieldId];

                    // Find selected values
                    int selectedId = -1;

                    // Handle single values (TextField or HTMLField)
                    if (issueAttachments[index].aCustomWorkflows[i].numOfFieldValues == 1)
                    {
                        // A one-value field (text, HTML, date or history) always uses entry 0.
                        selectedId = 0;

                        // A blank single value is skipped when optional and is an error when
                        // required.
                        if (issueAttachments[index].aCustomWorkflows[i].aCustomFieldValues[selectedId].mDisplayValue.Equals(String.Empty))
                        {
                            // Only required fields block here; optional blanks leave the current
                            // value untouched.
                            if (!item.Fields[issueAttachments[index].aCustomWorkflows[i].mFieldId].IsRequired)
                            {
                                continue;
                            }
                            // The last character of the display name is dropped, so a label
                            // "Title:" appears as "Title" in the message.
                            errorMsg = Constants.TFS_ERROR_10 + issueAttachments[index].aCustomWorkflows[i].mDisplayName.Substring(0, issueAttachments[index].aCustomWorkflows[i].mDisplayName.Length - 1);
                            return 1;

                        }
                        else if (issueAttachments[index].aCustomWorkflows[i].aCustomFieldValues[selectedId].mDisplayValue.Equals(curFld.Value))
                        {
                            // String.Equals(object) is true only when the current value is a
                            // string with the same text, so unchanged text fields are skipped
                            // while numeric fields are always reassigned.
                            continue;
                        }
                    }
                    else
                    {
                        // Handle multiple values (DropDown list)
                        for (uint j = 0; j < issueAttachments[index].aCustomWorkflows[i].numOfFieldValues; j++)
                        {
                            // Only entries marked selected are considered; with several selected,
                            // each one updates selectedId, so the last one decides unless a skip
                            // case breaks out first.
                            if (issueAttachments[index].aCustomWorkflows[i].aCustomFieldValues[j].bSelected == 1)
                            {
                                // Index kept for the assignment step below.
                                selectedId = (int)j;

                                // A blank choice fails for a required field and is skipped for an
                                // optional one.
                                if (issueAttachments[index].aCustomWorkflows[i].aCustomFieldValues[j].mDisplayValue.Equals(String.Empty))
                                {
                                    if (item.Fields[issueAttachments[index].aCustomWorkflows[i].mFieldId].IsRequired)
                                    {
                                        errorMsg = Constants.TFS_ERROR_10 + issueAttachments[index].aCustomWorkflows[i].mDisplayName.Substring(0, 
                                            issueAttachments[index].aCustomWorkflows[i].mDisplayName.Length - 1);
                                        return 1;
                                    }
                                    else
                                    {
                                        // -2 stops the search and leaves the field untouched.
                                        selectedId = -2;
                                        break;
                                    }
                                }
                                // Check if old and new values are equal
                                else if (issueAttachments[index].aCustomWorkflows[i].aCustomFieldValues[j].mDisplayValue.Equals(curFld.Value))
                                {
                                    // The selected value already equals the current one, so no
                                    // assignment is made.
                                    selectedId = -2;
                                    break;
                                }
                            }
                        }
                    }
                    // Skipped fields pass through without change.
                    if (selectedId != -2)
                    {
                        // No selection at all is an error only for required fields; optional ones
                        // are left unchanged.
                        if (selectedId == -1 && item.Fields[issueAttachments[index].aCustomWorkflows[i].mFieldId].IsRequired)
                        {
                            errorMsg = Constants.TFS_ERROR_10 + issueAttachments[index].aCustomWorkflows[i].mDisplayName.Substring(0,
                                issueAttachments[index].aCustomWorkflows[i].mDisplayName.Length - 1);
                            return 1;
                        }
                        else if (selectedId != -1)
                        {
                            // Reason takes the value ID, the plain reason name, rather than
                            // display text such as "(Resolved) Fixed".
                            if (issueAttachments[index].aCustomWorkflows[i].mFieldId.Equals("System.Reason"))
                            {
                                // The reason must suit the state the item has at this moment; the
                                // item's Validate call reports a mismatch.
                                curFld.Value = issueAttachments[index].aCustomWorkflows[i].aCustomFieldValues[selectedId].mValueId;
                            }
                            else
                            {
                                // The field's .NET type name picks the conversion; types not
                                // listed below are left unassigned.
                                string systemType = item.Fields[issueAttachments[index].aCustomWorkflows[i].mFieldId].FieldDefinition.SystemType.ToString();
                                try
                                {
                                    // Parse calls can throw, and the catches below turn that into
                                    // a message that names the field.
                                    switch (systemType)
                                    {
                                        case "System.String":
                                            // Strings take the display text directly; this also
                                            // covers HTML and history entries, whose value IDs are
                                            // only markers.
                                            curFld.Value = issueAttachments[index].aCustomWorkflows[i].aCustomFieldValues[selectedId].mDisplayValue;
                                            break;
                                        case "System.Int32":
                                            // int.Parse uses the current culture; text like "12a"
                                            // raises FormatException and too large a number raises
                                            // OverflowException.
                                            curFld.Value = int.Parse(issueAttachments[index].aCustomWorkflows[i].aCustomFieldValues[selectedId].mDisplayValue);
                                            break;
                                        case "System.Double":
                                            curFld.Value = double.Parse(issueAttachments[index].aCustomWorkflows[i].aCustomFieldValues[selectedId].mDisplayValue);
                                            break;
                                        case "System.Boolean":
                                            // bool.Parse accepts "True" or "False" in any case,
                                            // matching the two dropdown values.
                                            curFld.Value = bool.Parse(issueAttachments[index].aCustomWorkflows[i].aCustomFieldValues[selectedId].mDisplayValue);
                                            break;
                                        case "System.DateTime":
                                            // Expects the yyyy-MM-ddTHH:mm:ss layout that
                                            // GetCustomFields writes and reads each part at fixed
                                            // offsets.
                                            string dateText = issueAttachments[index].aCustomWorkflows[i].aCustomFieldValues[selectedId].mDisplayValue;
                                            // Built with DateTimeKind.Utc because the text was
                                            // produced from ToUniversalTime; a short string or an
                                            // impossible part such as month 13 raises
                                            // ArgumentOutOfRangeException.
                                            DateTime date = new DateTime(int.Parse(dateText.Substring(0, 4)), int.Parse(dateText.Substring(5, 2)),
                                                int.Parse(dateText.Substring(8, 2)), int.Parse(dateText.Substring(11, 2)), int.Parse(dateText.Substring(14, 2)), 
                                                int.Parse(dateText.Substring(17, 2)), DateTimeKind.Utc);
                                            curFld.Value = date;
                                            break;
                                    }
                                }
                                catch (ArgumentNullException)
                                {
                                    // Null and badly formed text get the same conversion message,
                                    // naming the field.
                                    errorMsg = Constants.TFS_ERROR_24 + issueAttachments[index].aCustomWorkflows[i].mDisplayName.Substring(0,
                                        issueAttachments[index].aCustomWorkflows[i].mDisplayName.Length) + Constants.TFS_ERROR_25;
                                    return 1;
                                }
                                catch (FormatException)
                                {
                                    errorMsg = Constants.TFS_ERROR_24 + issueAttachments[index].aCustomWorkflows[i].mDisplayName.Substring(0,
                                        issueAttachments[index].aCustomWorkflows[i].mDisplayName.Length) + Constants.TFS_ERROR_25;
                                    return 1;
                                }
                                catch (OverflowException)
                                {
                                    // Numbers too large for the field's type get their own
                                    // message.
                                    errorMsg = Constants.TFS_ERROR_24 + issueAttachments[index].aCustomWorkflows[i].mDisplayName.Substring(0,
                                        issueAttachments[index].aCustomWorkflows[i].mDisplayName.Length) + Constants.TFS_ERROR_26;
                                    return 1;
                                }
                                catch (ArgumentOutOfRangeException e)
                                {
                                    // Reports the offending value and the exception text, covering
                                    // short date strings and impossible date parts.
                                    errorMsg = Constants.TFS_ERROR_11 + e.ActualValue + " - " + e.Message;
                                    return 1;
                                }
                            }
                        }
                    }
                }
            }

            // 0 means every field was applied or deliberately left alone; saving and validation
            // are up to the caller.
            return 0;
        }

        /// <summary>
        /// Recursively gets the hierarchy of related work items
        /// </summary>
        /// <param name="wis">The WorkItemStore object</param>
        /// <param name="itemLinks">The list of links in a query</param>
        /// <param name="itemIndex">The index of the top-level links</param>
        /// <param name="issueList">The list the generic Issue objects are added to</param>
        /// <param name="numSpaces">The number of spaces between the work item IDs and work item summaries</param>
        private static void GetLinkedItemTree(WorkItemStore wis, WorkItemLinkInfo[] itemLinks, uint itemIndex, ref ArrayList issueList, int numSpaces, int padding, bool isRecursive, string parentId)
        {
            // Retrieve full work item
            WorkItem item = wis.GetWorkItem(itemLinks[itemIndex].TargetId);

            // Package the data for the call back
            mSSCMIPIssue newIssue = new mSSCMIPIssue();
            // The item is fetched first by the row's TargetId, one server request per row.
            newIssue.mDescription = item.Description;
            // Every ID is zero-padded to the shared width, e.g. 7 becomes "0007" for width 4.
            newIssue.mIssueId = item.Id.ToString().PadLeft(padding, '0');
            newIssue.mStatus = item.State;
            // Summary is copied so the indentation and label can be added below without touching
            // the item's own title string.
            newIssue.mSummary = String.Copy(item.Title);
            newIssue.mType = item.Type.Name;
            newIssue.bUserCanAttach = 1;
            newIssue.bUserCanFix = 1;

            // Set the proper number of spaces before the summary, and add the link type to the summary
            string spaces = "";
            // Builds the indentation, one space per level unit, placed before the link label.
            for (int i = 0; i < numSpaces; i++)
            {
                spaces += " ";
            }
            // Stays empty for LinkTypeId 0, which marks a top-level row with no link.
            string linkType = "";
            // Known link type IDs map to fixed labels, and any other non-zero ID gets "(Unknown)
            // ".
            switch (itemLinks[itemIndex].LinkTypeId)
            {
                case 1:
                    linkType = "(Related) ";
                    break;
                case 2:
                    linkType = "(Child) ";
                    break;
                case -2:
                    linkType = "(Parent) ";
                    break;
                case 3:
                    linkType = "(Successor) ";
                    break;
                case -3:
                    linkType = "(Predecessor) ";
                    break;
                case 4:
                    linkType = "(Test Case) ";
                    break;
                case -4:
                    linkType = "(Shared Steps) ";
                    break;
                case 5:
                    linkType = "(Tested By) ";
                    break;
                case -5:
                    linkType = "(Test) ";
                    break;
                case 0:
                    break;
                default:
                    linkType = "(Unknown) ";
                    break;
            }

            // Only linked items get the link type and the source id
            if (itemLinks[itemIndex].LinkTypeId != 0)
            {
                // Indentation and label go in front of the title, e.g. two spaces plus "(Child) "
                // before the summary.
                newIssue.mSummary = newIssue.mSummary.Insert(0, spaces + linkType);
                // In trees the parent's full ID string is used, so chains build up: root 0007,
                // child 0012 and grandchild 0030 give "0007->0012" and then "0007->0012->0030".
                if (isRecursive && parentId != null)
                {
                    // PadLeft leaves strings already at or above the width unchanged, so an
                    // existing chain is not altered.
                    newIssue.mIssueId = newIssue.mIssueId.Insert(0, parentId.PadLeft(padding, '0') + "->");
                }
                else
                {
                    // Flat link queries use the row's own SourceId, giving a single
                    // "source->target" pair.
                    newIssue.mIssueId = newIssue.mIssueId.Insert(0, itemLinks[itemIndex].SourceId.ToString().PadLeft(padding, '0') + "->");
                }
            }
            // Parents are added before their children, so the list is depth-first and in the order
            // the rows appear.
            issueList.Add(newIssue);

            // Recursively package the data
            if (isRecursive)
            {
                // Every row is scanned for children at each level, so the work grows with rows
                // times nodes visited.
                for (uint i = 0; i < itemLinks.Length; i++)
                {
                    // If parent equals this item, append to item's children
                    if (itemLinks[i].SourceId == itemLinks[itemIndex].TargetId)
                    {
                        // Each level adds LINK_ISSUE_INDENTATION spaces and passes down this
                        // node's full ID for the child's prefix.
                        GetLinkedItemTree(wis, itemLinks, i, ref issueList, numSpaces + Constants.LINK_ISSUE_INDENTATION, padding, isRecursive, newIssue.mIssueId);
                    }
                }
            }
        }

        /// <summary>
        /// Gets work item ID (accounts for ID->ID)
        /// </summary>
        /// <param name="id">work item ID string</param>
        /// <param name="mErrorMsg">Error message</param>
        /// <returns>work item ID as &lt;int&gt; or -1 if invalid ID</returns>
        private static int ParseItemId(string id, ref string mErrorMsg)
        {
            // -1 is the failure value; the callers compare against it.
            int newItemId = -1;
            // Only the text after the last arrow is the item's own ID, so "0007->0012->0030"
            // yields "0030".
            int temp = id.LastIndexOf("->");

            if (temp != -1)
            {
                // Removes everything up to and including the arrow's two characters.
                id = id.Remove(0, temp + 2);
            }

            try
            {
                // Leading zeros from padding are accepted, so "0030" parses to 30.
                newItemId = int.Parse(id);
            }
            catch (ArgumentException)
            {
                // Non-numeric text gets TFS_ERROR_7 and the result stays -1.
                mErrorMsg = Constants.TFS_ERROR_7;
            }
            catch (FormatException)
            {
                mErrorMsg = Constants.TFS_ERROR_7;
            }
            catch (OverflowException)
            {
                // Numbers outside the Int32 range get a separate message.
                mErrorMsg = Constants.TFS_ERROR_8;
            }

            // Either the parsed ID or -1 with mErrorMsg set.
            return newItemId;
        }
        #endregion
    }
}
