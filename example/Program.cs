// Does Surround SCM's part: loads the plug-in and calls its Lib* methods from the command line.
// dotnet run --project example -- PLUGINDIR USER PASSWORD COMMAND [ARGS...]
using System;
using System.Collections.Generic;
using System.Linq;
using SSCMIPTFSPluginLib;

namespace SSCMIPTFSExample
{
    /// <summary>
    /// Runs the plug-in's Lib* calls from the command line. Main initializes the plug-in from the
    /// directory argument, builds one connection context from the user, password and optional
    /// connection name, and dispatches on the command word. Each Lib* call reports through ref
    /// arguments: results with a count, an error message and an error status, and results are
    /// printed only while that status is 0. The validate and attach paths first fetch a fix
    /// workflow's fields, let Choose set their values from FIELDID=VALUE arguments, and then hand
    /// the changed fields back to the plug-in. After a known command, any error message is printed
    /// and the exit code is derived from the status.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 2 for a usage error or an unknown command; otherwise it returns 1 when
        /// errorStatus ends as 1 and 0 for any other status.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: PLUGINDIR USER PASSWORD connections | filters CONNECTION | issues CONNECTION FILTER"
                    + " | details CONNECTION ID | workflow CONNECTION ID | validate CONNECTION ID [FIELDID=VALUE ...]"
                    + " | attach CONNECTION ID[,ID...] BRANCH REPOPATH FILENAME:VERSION [...] [--fix FIELDID=VALUE ...]");
                return 2;
            }
            string pluginDir = args[0];
            // Initialization comes before any other Lib* call; pluginDir is passed by ref, and the
            // local copy is not read again afterwards.
            TFSUtil.LibInitialize(ref pluginDir);
            mSSCMIPConnectionContext login = new mSSCMIPConnectionContext();
            login.mUsername = args[1];
            login.mPassword = args[2];
            // Only the connections command has no CONNECTION argument, so its context gets a null
            // connection. Commands that read args[5] and beyond do so without a length check, so
            // too few arguments throw IndexOutOfRangeException.
            login.mConnection = args.Length > 4 ? args[4] : null;

            string errorMsg = null;
            int errorStatus = 0;
            // count is shared by every command: the loops below run to it rather than to the array
            // length, and validate passes the workflow's count back unchanged.
            uint count = 0;
            mSSCMIPCustomField[] fields = null;
            switch (args[3])
            {
                case "connections":
                    mSSCMIPConnectionDetails[] connections = null;
                    TFSUtil.LibGetConnectionList(login, ref connections, ref count, ref errorMsg, ref errorStatus);
                    // Testing errorStatus in the loop condition prints nothing when the call
                    // reported a failure, whatever count holds.
                    for (int i = 0; errorStatus == 0 && i < count; i++)
                    {
                        Console.WriteLine(connections[i].mConnectionName);
                    }
                    break;
                case "filters":
                    string[] filters = null;
                    TFSUtil.LibGetFilterList(login, ref filters, ref count, ref errorMsg, ref errorStatus);
                    for (int i = 0; errorStatus == 0 && i < count; i++)
                    {
                        Console.WriteLine(filters[i]);
                    }
                    break;
                case "issues":
                    mSSCMIPIssue[] issues = null;
                    int numeric = 0;
                    TFSUtil.LibGetIssueList(login, args[5], ref issues, ref count, ref numeric, ref errorMsg, ref errorStatus);
                    for (int i = 0; errorStatus == 0 && i < count; i++)
                    {
                        Console.WriteLine(issues[i].mIssueId + "\t" + issues[i].mType + "\t" + issues[i].mStatus + "\t" + issues[i].mSummary);
                    }
                    if (errorStatus == 0)
                    {
                        // Only the value 1 counts as yes.
                        Console.WriteLine("numeric ids: " + (numeric == 1 ? "yes" : "no"));
                    }
                    break;
                case "details":
                    mSSCMIPIssue issue = null;
                    TFSUtil.LibGetIssueDetails(login, args[5], ref issue, ref fields, ref count, ref errorMsg, ref errorStatus);
                    if (errorStatus == 0)
                    {
                        Console.WriteLine("Id: " + issue.mIssueId + "\nType: " + issue.mType + "\nStatus: " + issue.mStatus
                            + "\nSummary: " + issue.mSummary + "\nDescription: " + issue.mDescription);
                        PrintFields(fields, count);
                    }
                    break;
                case "workflow":
                    // The fix workflow is requested for a one-issue array, and the count 1 matches
                    // its length.
                    TFSUtil.LibGetFixWorkflow(login, new[] { args[5] }, 1, ref fields, ref count, ref errorMsg, ref errorStatus);
                    if (errorStatus == 0)
                    {
                        PrintFields(fields, count);
                    }
                    break;
                case "validate":
                    TFSUtil.LibGetFixWorkflow(login, new[] { args[5] }, 1, ref fields, ref count, ref errorMsg, ref errorStatus);
                    if (errorStatus == 0)
                    {
                        // The workflow's fields are changed in place by the trailing FIELDID=VALUE
                        // arguments before they go back for validation. valid is printed even when
                        // validation reports an error; that error is shown after the switch.
                        Choose(fields, args.Skip(6));
                        int valid = 0;
                        TFSUtil.LibValidateWorkflow(login, new[] { args[5] }, 1, ref fields, count, ref valid, ref errorMsg, ref errorStatus);
                        Console.WriteLine("valid: " + (valid == 1 ? "yes" : "no"));
                    }
                    break;
                case "attach":
                    Attach(login, args, ref errorMsg, ref errorStatus);
                    break;
                default:
                    Console.Error.WriteLine("unknown command: " + args[3]);
                    return 2;
            }
            // The message goes to standard output, not standard error, whether or not errorStatus
            // shows a failure.
            if (errorMsg != null)
            {
                Console.WriteLine(errorMsg);
            }
            return errorStatus == 1 ? 1 : 0;
        }

        /// <summary>
        /// Attaches the files to each issue, with the fix workflow's values chosen after --fix.
        /// </summary>
        private static void Attach(mSSCMIPConnectionContext login, string[] args, ref string errorMsg, ref int errorStatus)
        {
            // Files run from args[8] up to --fix, or to the end when --fix is absent. For example,
            // attach C 12,13 main /repo a.c:3 b.c:4 --fix F=x puts --fix at index 10, so Take(2)
            // yields a.c:3 and b.c:4.
            int fix = Array.IndexOf(args, "--fix");
            string[] files = args.Skip(8).Take((fix < 0 ? args.Length : fix) - 8).ToArray();
            // Every id gets the same files, branch and repository path; a trailing comma yields an
            // empty id.
            string[] ids = args[5].Split(',');
            mSSCMIPIssueAttachment[] attachments = new mSSCMIPIssueAttachment[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                attachments[i] = new mSSCMIPIssueAttachment();
                attachments[i].mIssueId = ids[i];
                attachments[i].mConnection = login.mConnection;
                attachments[i].aFiles = new mSSCMIPFile[files.Length];
                attachments[i].numOfFiles = (uint)files.Length;
                for (int f = 0; f < files.Length; f++)
                {
                    // The last colon splits the name from the version, so a.c:3 gives a.c and 3,
                    // and a name that contains colons keeps them. A token without a colon makes
                    // Substring throw, and a version that is not an unsigned integer makes
                    // uint.Parse throw.
                    int colon = files[f].LastIndexOf(':');
                    attachments[i].aFiles[f] = new mSSCMIPFile();
                    attachments[i].aFiles[f].mBranch = args[6];
                    attachments[i].aFiles[f].mRepoPath = args[7];
                    attachments[i].aFiles[f].mFileName = files[f].Substring(0, colon);
                    attachments[i].aFiles[f].version = uint.Parse(files[f].Substring(colon + 1));
                }
                if (fix >= 0)
                {
                    string workflowMsg = null;
                    // The workflow fetch uses its own message and status, so its failure never
                    // reaches the caller's errorMsg. In that case the attachment is still sent
                    // marked fixed, and Choose is skipped.
                    int workflowStatus = 0;
                    attachments[i].bIsFixed = 1;
                    TFSUtil.LibGetFixWorkflow(login, new[] { ids[i] }, 1, ref attachments[i].aCustomWorkflows, ref attachments[i].numOfWorkflows, ref workflowMsg, ref workflowStatus);
                    if (workflowStatus == 0)
                    {
                        Choose(attachments[i].aCustomWorkflows, args.Skip(fix + 1));
                    }
                }
            }
            mSSCMIPFailedIssueAttachment[] failed = null;
            uint numFailed = 0;
            TFSUtil.LibAttachToIssues(login, ref attachments, (uint)attachments.Length, ref failed, ref numFailed, ref errorMsg, ref errorStatus);
            // Each failed attachment is printed as its issue id, connection and message, separated
            // by tabs.
            foreach (mSSCMIPFailedIssueAttachment f in failed)
            {
                Console.WriteLine("failed: " + f.mIssueId + "\t" + f.mConnection + "\t" + f.mErrorMsg);
            }
        }

        /// <summary>
        /// Each FIELDID=VALUE chooses the value of a field: in a field with several values, the one whose id or display value
        /// is VALUE becomes the only selected one; a field with one value takes VALUE as its display value.
        /// </summary>
        private static void Choose(mSSCMIPCustomField[] fields, IEnumerable<string> choices)
        {
            // Choices are applied in order, so a later choice for the same field overrides an
            // earlier one. Every field whose id matches is changed, searching the whole array
            // rather than a count.
            foreach (string choice in choices)
            {
                // Only the first '=' splits, so F=a=b sets F to a=b. A choice without '=' gives -1
                // here, and Substring then throws.
                int equals = choice.IndexOf('=');
                foreach (mSSCMIPCustomField field in fields.Where(f => f.mFieldId == choice.Substring(0, equals)))
                {
                    string value = choice.Substring(equals + 1);
                    // A one-value field is treated as free text: VALUE replaces its display value,
                    // and its bSelected is left as it was.
                    if (field.numOfFieldValues == 1)
                    {
                        field.aCustomFieldValues[0].mDisplayValue = value;
                        continue;
                    }
                    // The first value whose id or display value matches wins. With no match,
                    // chosen is null and every value is deselected. For example, values 1:Open and
                    // 2:Closed with the choice Closed leave only value 2 selected.
                    mSSCMIPCustomFieldValue chosen = field.aCustomFieldValues.FirstOrDefault(v => v.mValueId == value || v.mDisplayValue == value);
                    foreach (mSSCMIPCustomFieldValue v in field.aCustomFieldValues)
                    {
                        v.bSelected = v == chosen ? 1 : 0;
                    }
                }
            }
        }

        /// <summary>
        /// Prints each field's name, id and type, then its values, marking selected ones with an
        /// asterisk. It reads count fields, not the array length.
        /// </summary>
        private static void PrintFields(mSSCMIPCustomField[] fields, uint count)
        {
            for (int i = 0; i < count; i++)
            {
                Console.WriteLine(fields[i].mDisplayName + " (" + fields[i].mFieldId + ", " + fields[i].eType + ")");
                for (int v = 0; v < fields[i].numOfFieldValues; v++)
                {
                    Console.WriteLine((fields[i].aCustomFieldValues[v].bSelected != 0 ? "  * " : "    ") + fields[i].aCustomFieldValues[v].mDisplayValue);
                }
            }
        }
    }
}
