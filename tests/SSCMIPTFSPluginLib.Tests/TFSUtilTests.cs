using System;
using System.IO;
using System.Linq;
using SSCMIPTFSPluginLib;
using Xunit;

// TFSUtil keeps static state and the stand-in's data setting is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SSCMIPTFSPluginLib.Tests
{
    /// <summary>
    /// Each job through TFSUtil's Lib* calls, as Surround SCM makes them, on the TFS stand-in with testserver.xml.
    /// </summary>
    public class TFSUtilTests : IDisposable
    {
        /// <summary>
        /// Connection names are server/collection/project, as the expected list in the first test
        /// shows, so this is project Web in collection Main of the server named TFS.
        /// </summary>
        private const string Web = "TFS/Main/Web";
        private const string Tfs = "<connection><name>TFS</name><uri>http://localhost:8080/tfs</uri></connection>";
        /// <summary>
        /// An exclude with a project drops only that project, so Legacy's filters and issues are
        /// left out of TFS/Main. An exclude with only a collection drops the whole collection, as
        /// the unreachable-servers test shows.
        /// </summary>
        private const string ExcludeLegacy = "<connection><name>TFS</name><uri>http://localhost:8080/tfs</uri>"
                                           + "<exclude collection=\"Main\" project=\"Legacy\"/></connection>";
        private const string ScmServer = "<scm_server_info><hostname>scm.local</hostname><port>4900</port></scm_server_info>";

        /// <summary>
        /// One folder per test, removed in Dispose. It holds both the copied server data and the
        /// connection file that Connect writes.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("sscmip").FullName;
        /// <summary>
        /// Shared by every helper; each one sets mConnection before its call, so a test never has
        /// to.
        /// </summary>
        private readonly mSSCMIPConnectionContext login = new mSSCMIPConnectionContext { mUsername = "alice", mPassword = "secret" };
        /// <summary>
        /// Hold what the last Lib call gave by ref. Attach reads count right after Workflow has set
        /// it.
        /// </summary>
        private string errorMsg;
        private int errorStatus;
        private uint count;

        public TFSUtilTests()
        {
            // The copy keeps testserver.xml unchanged when a test saves work items. The
            // environment variable is process-wide, which is why the assembly turns off parallel
            // runs.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "testserver.xml"), Path.Combine(dir, "testserver.xml"));
            Environment.SetEnvironmentVariable("TFS_STANDIN_DATA", Path.Combine(dir, "testserver.xml"));
            string pluginDir = dir;
            // TFSUtil reads the connection file from this plugin folder, where Connect writes it.
            TFSUtil.LibInitialize(ref pluginDir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes the connection file (none for null) and lists the connections, as Surround SCM does first.
        /// </summary>
        private string[] Connect(string connections = Tfs, string scmServer = ScmServer)
        {
            // Passing null writes no file, which gives the "could not be found" error in the
            // file-error test.
            if (connections != null)
            {
                // The connection entries and the SCM server info share one mstfsconfig root, each
                // on its own line.
                File.WriteAllText(Path.Combine(dir, "sscmipmstfsconnections.xml"), "<mstfsconfig>\n" + connections + "\n" + scmServer + "\n</mstfsconfig>");
            }
            mSSCMIPConnectionDetails[] details = null;
            // Cleared first, so a message or status left by an earlier call cannot pass an
            // assertion.
            errorMsg = null;
            errorStatus = 0;
            TFSUtil.LibGetConnectionList(login, ref details, ref count, ref errorMsg, ref errorStatus);
            // Null on any error status, which lets the error tests assert Null before they check
            // the message.
            return errorStatus == 0 ? details.Select(d => d.mConnectionName).ToArray() : null;
        }

        private string[] Filters(string connection)
        {
            string[] filters = null;
            login.mConnection = connection;
            TFSUtil.LibGetFilterList(login, ref filters, ref count, ref errorMsg, ref errorStatus);
            return filters;
        }

        private string[] Issues(string connection, string filter, out int numericIds)
        {
            mSSCMIPIssue[] issues = null;
            // Starts at -1, so a call that never sets it is visible. Stored queries give 1, while
            // the tree query gives 0 because its ids are padded and prefixed.
            numericIds = -1;
            login.mConnection = connection;
            TFSUtil.LibGetIssueList(login, filter, ref issues, ref count, ref numericIds, ref errorMsg, ref errorStatus);
            // Each issue becomes "id summary", for example "10 Slow page".
            return issues == null ? null : issues.Select(i => i.mIssueId + " " + i.mSummary).ToArray();
        }

        private mSSCMIPCustomField[] Details(string id, out mSSCMIPIssue issue)
        {
            mSSCMIPCustomField[] fields = null;
            issue = null;
            // Details always reads from project Web; every id the tests pass to it is looked up
            // there.
            login.mConnection = Web;
            TFSUtil.LibGetIssueDetails(login, id, ref issue, ref fields, ref count, ref errorMsg, ref errorStatus);
            return fields;
        }

        private string DetailsHtml(string id, string fieldId)
        {
            mSSCMIPIssue issue;
            // Links and Attachments each come back as one value whose display text is an HTML
            // table.
            return Details(id, out issue).Single(f => f.mFieldId == fieldId).aCustomFieldValues[0].mDisplayValue;
        }

        private mSSCMIPCustomField[] Workflow(string id)
        {
            mSSCMIPCustomField[] fields = null;
            login.mConnection = Web;
            // Asks for the workflow of a single issue, so the count argument is 1.
            TFSUtil.LibGetFixWorkflow(login, new[] { id }, 1, ref fields, ref count, ref errorMsg, ref errorStatus);
            return fields;
        }

        /// <summary>
        /// Each FIELDID=VALUE selects the value with that id, or is the text of a field with one value.
        /// </summary>
        private static mSSCMIPCustomField[] Choose(mSSCMIPCustomField[] fields, params string[] choices)
        {
            // "System.Title=" splits into the field id and an empty string, which blanks the
            // title.
            foreach (string[] choice in choices.Select(c => c.Split('=')))
            {
                mSSCMIPCustomField field = fields.Single(f => f.mFieldId == choice[0]);
                foreach (mSSCMIPCustomFieldValue value in field.aCustomFieldValues)
                {
                    // A field with one value is free text, so the choice is its new text.
                    // Otherwise the value whose id equals the choice is selected and every other
                    // value is cleared, so "System.State=Resolved" leaves only Resolved selected.
                    if (field.numOfFieldValues == 1)
                    {
                        value.mDisplayValue = choice[1];
                    }
                    else
                    {
                        value.bSelected = value.mValueId == choice[1] ? 1 : 0;
                    }
                }
            }
            return fields;
        }

        private int Validate(string id, params string[] choices)
        {
            mSSCMIPCustomField[] fields = Choose(Workflow(id), choices);
            // Starts at -1 so the test can tell whether TFSUtil set it. The result is 1 for valid
            // and 0 for invalid.
            int valid = -1;
            TFSUtil.LibValidateWorkflow(login, new[] { id }, 1, ref fields, (uint)fields.Length, ref valid, ref errorMsg, ref errorStatus);
            return valid;
        }

        /// <summary>
        /// Attaches version VERSION of main//WebApp/FILE to each (connection, id), fixing each with the choices when there are any.
        /// </summary>
        private string[] Attach(string[][] issues, string file, uint version, params string[] fix)
        {
            // The initializer runs in order for each item during ToArray. aCustomWorkflows calls
            // Workflow, which sets count, before numOfWorkflows reads count, so the workflow size
            // belongs to the same issue.
            mSSCMIPIssueAttachment[] attachments = issues.Select(i => new mSSCMIPIssueAttachment
            {
                mConnection = i[0],
                mIssueId = i[1],
                aFiles = new[] { new mSSCMIPFile { mBranch = "main", mRepoPath = "WebApp", mFileName = file, version = version } },
                numOfFiles = 1,
                bIsFixed = fix.Length > 0 ? 1 : 0,
                aCustomWorkflows = fix.Length > 0 ? Choose(Workflow(i[1]), fix) : null,
                numOfWorkflows = fix.Length > 0 ? count : 0
            }).ToArray();
            mSSCMIPFailedIssueAttachment[] failed = null;
            uint numFailed = 0;
            TFSUtil.LibAttachToIssues(login, ref attachments, (uint)attachments.Length, ref failed, ref numFailed, ref errorMsg, ref errorStatus);
            // Only the first numFailed entries count. Each one becomes "id connection message".
            return failed.Take((int)numFailed).Select(f => f.mIssueId + " " + f.mConnection + " " + f.mErrorMsg).ToArray();
        }

        private static string Render(mSSCMIPCustomField field)
        {
            // Gives "Name: eType values" and marks selected values with *, so "Priority: eDropdown
            // 1,*2,3" means 2 is chosen. Only numOfFieldValues values are shown.
            return field.mDisplayName + " " + field.eType + " "
                 + String.Join(",", field.aCustomFieldValues.Take((int)field.numOfFieldValues).Select(v => (v.bSelected == 1 ? "*" : "") + v.mDisplayValue));
        }

        [Fact]
        public void ConnectionListHasEachCollectionAndProjectSortedByName()
        {
            // Lists every collection and the projects inside it, sorted by name, and count matches
            // the six entries.
            Assert.Equal(new[] { "TFS/Archive", "TFS/Archive/Old", "TFS/Main", "TFS/Main/Legacy", "TFS/Main/Mobile", "TFS/Main/Web" }, Connect());
            Assert.Equal(6u, count);
            Assert.Null(errorMsg);
        }

        [Theory]
        [InlineData(null, "The server connection configuration file could not be found.")]
        [InlineData("<connection><name>TFS</name></connection>", "A connection tag was missing a <name> and/or a <uri> tag.")]
        [InlineData("<connection><name>TFS</name><name>B</name></connection>", "A second <name> tag was found in a connection: TFS")]
        [InlineData("<connection><name>TFS</name><port>1</port></connection>", "Invalid element found in the configuration file: port")]
        [InlineData("<connection><name>TFS</name><uri>::</uri></connection>",
                    "An error occurred when reading a uri from the configuration file.  Check the capitalization and spelling of the xml tags.")]
        [InlineData("", "No server connections were found in the configuration file.")]
        public void ConnectionFileErrorsAreReported(string connections, string message)
        {
            // Every file error gives no list, status 1 and its own message. The empty string
            // writes a file that has no connection element.
            Assert.Null(Connect(connections));
            Assert.Equal(1, errorStatus);
            Assert.Equal(message, errorMsg);
        }

        [Fact]
        public void ConnectionListNotesExcludedUnreachableAndUnauthorizedServers()
        {
            // TFS has Archive and Main/Legacy excluded. Nothing is listed for Gone (port 8083) or
            // Other (port 8081).
            string[] connections = Connect("<connection><name>TFS</name><uri>http://localhost:8080/tfs</uri><exclude collection=\"Archive\"/>"
                + "<exclude collection=\"Main\" project=\"Legacy\"/></connection>\n"
                + "<connection><name>Gone</name><uri>http://localhost:8083/tfs</uri></connection>\n"
                + "<connection><name>Other</name><uri>http://localhost:8081/tfs</uri></connection>");

            // The usable connections are still returned while the others are only noted in
            // errorMsg.
            Assert.Equal(new[] { "TFS/Main", "TFS/Main/Mobile", "TFS/Main/Web" }, connections);
            // Each skipped entry gets a line with a reason: excluded, server not found, or
            // unauthorized.
            Assert.Equal("Could not log into server to get a list of projects:\nTFS/Archive - Excluded, "
                + "\nhttp://localhost:8083/tfs (Gone) - Server not found, "
                + "\nhttp://localhost:8081/tfs (Other) - Unauthorized to login to server", errorMsg);
        }

        [Fact]
        public void ServerWithoutCollectionsHasNoConnections()
        {
            // The server answers but has no collections, so nothing can be listed and the call
            // fails.
            Assert.Null(Connect("<connection><name>Empty</name><uri>http://localhost:8082/tfs</uri></connection>"));
            Assert.Equal(1, errorStatus);
            Assert.Equal("MSTFS: No connections found.", errorMsg);
        }

        [Fact]
        public void ProjectFiltersAreItsStoredQueriesInFolders()
        {
            Connect();
            // "<None>" always comes first, then the project's stored queries. "Broken" is listed
            // even though its query is malformed, as the filter-error test shows.
            Assert.Equal(new[] { "<None>", "Shared Queries/Mine", "Team/Tree", "Broken" }, Filters(Web));
            Assert.Equal(0, errorStatus);
        }

        [Fact]
        public void CollectionFiltersNameTheirProjectAndLeaveExcludedProjectsOut()
        {
            Connect(ExcludeLegacy);
            // For a collection, each filter is prefixed by its project in parentheses, and the
            // excluded Legacy project gives none.
            Assert.Equal(new[] { "<None>", "(Web) Shared Queries/Mine", "(Web) Team/Tree", "(Web) Broken", "(Mobile) All" }, Filters("TFS/Main"));
        }

        [Fact]
        public void StoredQueryListsTheProjectsIssuesOfTheUser()
        {
            Connect();
            int numericIds;
            // The stored query's order is kept, so 10 comes before 1, and the plain ids make
            // numericIds 1.
            Assert.Equal(new[] { "10 Slow page", "1 Login fails" }, Issues(Web, "Shared Queries/Mine", out numericIds));
            Assert.Equal(1, numericIds);
            Assert.Equal(0, errorStatus);
        }

        [Theory]
        [InlineData(Web, "1,2,3,10")]
        [InlineData("TFS/Main", "1,2,3,10,30")]
        public void NoFilterListsEveryIssueOfTheConnectionButExcludedProjects(string connection, string ids)
        {
            Connect(ExcludeLegacy);
            int numericIds;
            // "<None>" lists every item of the connection. Only TFS/Main adds 30, which is outside
            // project Web.
            Assert.Equal(ids, String.Join(",", Issues(connection, "<None>", out numericIds).Select(i => i.Split(' ')[0])));
        }

        [Fact]
        public void TreeQueryListsLinkedIssuesUnderTheirParents()
        {
            Connect();
            int numericIds;
            // The tree query lists each child under its parent. Ids are padded to two digits and
            // joined by "->" from the root down, the indent grows by four spaces per level, and
            // the link type end is shown in parentheses.
            Assert.Equal(new[] { "01 Login fails", "01->02     (Child) Token lost", "01->02->03         (Child) Cookie path", "10 Slow page" },
                         Issues(Web, "Team/Tree", out numericIds));
            Assert.Equal(0, numericIds);
        }

        [Theory]
        [InlineData("Nope", "The requested filter definition could not be found.")]
        [InlineData("Broken", "The selected filter definition is not a properly formed query statement.")]
        public void UnknownOrMalformedFilterIsReported(string filter, string message)
        {
            Connect();
            int numericIds;
            Assert.Null(Issues(Web, filter, out numericIds));
            Assert.Equal(1, errorStatus);
            Assert.Equal(message, errorMsg);
        }

        [Fact]
        public void DetailsShowTheIssueAndItsFieldsByType()
        {
            Connect();
            mSSCMIPIssue issue;
            mSSCMIPCustomField[] fields = Details("1", out issue);

            // Item 1 seen as id, type, status, summary and description.
            Assert.Equal("1 Bug Active Login fails Error page", String.Join(" ", issue.mIssueId, issue.mType, issue.mStatus, issue.mSummary, issue.mDescription));
            // The last two fields are left out of this check. An unset field such as Owner shows
            // an empty first value selected, and Release lists its date values as text.
            Assert.Equal(new[]
            {
                "Reason: eDropdown *New,(Active) New,(Active) Reactivated,(Resolved) Fixed,(Resolved) Duplicate",
                "Assigned To: eDropdown *Alice O'Neil,Bob",
                "Owner: eDropdown *,Alice O'Neil,Bob",
                "Priority: eDropdown 1,*2,3",
                "Blocked: eDropdown *True,False",
                "Due: eDateTime *2013-05-02T10:00:00",
                "Release: eDropdown *,2014-01-01T00:00:00,2015-06-01T00:00:00",
                "Notes: eHTMLField *<b>see log</b>"
            }, fields.Take(fields.Length - 2).Select(Render));
            Assert.Equal((uint)fields.Length, count);
        }

        [Fact]
        public void DetailsShowLinksAndAttachmentsAsTables()
        {
            Connect();
            string links = DetailsHtml("1", "Links");
            string attachments = DetailsHtml("1", "Attachments");

            // Each link row gives the link type, its target and its comment. A related item shows
            // as "(type) id: title".
            Assert.Contains("<td>Hyperlink</td><td><a href=\"http://example.org/spec\">http://example.org/spec</a></td><td>spec</td>", links);
            Assert.Contains("<td>Child</td><td>(Bug) 2: Token lost</td><td>split</td>", links);
            Assert.Contains("<td>Fixed in Changeset</td><td>vstfs:///VersionControl/Changeset/7</td><td></td>", links);
            // Sizes are scaled to Bytes, kB or MB.
            Assert.Contains("<td>small.txt</td><td>100Bytes</td><td>a</td>", attachments);
            Assert.Contains("<td>trace.log</td><td>2kB</td><td>b</td>", attachments);
            Assert.Contains("<td>dump.bin</td><td>3MB</td><td>c</td>", attachments);
            // An item with no links or attachments gives empty tables, not missing fields.
            Assert.Equal("", DetailsHtml("3", "Links") + DetailsHtml("3", "Attachments"));
        }

        [Theory]
        [InlineData("abc", "The work item ID number is invalid.")]
        [InlineData("99999999999", "The work item ID number is too large.")]
        [InlineData("0", "The work item number was out of the valid range.")]
        [InlineData("999", "Could not retrieve requested work item from the server.")]
        public void DetailsOfABadIdAreReported(string id, string message)
        {
            Connect();
            mSSCMIPIssue issue;
            Assert.Null(Details(id, out issue));
            Assert.Equal(1, errorStatus);
            Assert.Equal(message, errorMsg);
        }

        [Fact]
        public void FixWorkflowOffersTheEditableFieldsAndTheReasonsOfEveryState()
        {
            Connect();
            mSSCMIPCustomField[] fields = Workflow("2");

            // Only editable fields are offered, in the type's order. Due, shown in details, is
            // missing here.
            Assert.Equal(new[] { "Title:", "State:", "Reason:", "Assigned To:", "Owner:", "Priority:", "Blocked:", "Release:", "Description:", "History:" },
                         fields.Select(f => f.mDisplayName));
            // Reasons are grouped by state, and the current reason New is selected.
            Assert.Equal("Reason: eDropdown *New,(Active) New,(Active) Reactivated,(Resolved) Fixed,(Resolved) Duplicate", Render(fields[2]));
            Assert.Equal("State: eDropdown *Active,Resolved", Render(fields[1]));
            // Item 2 has Blocked unset, so the empty choice is offered and nothing is selected.
            Assert.Equal("Blocked: eDropdown ,True,False", Render(fields[6]));
            Assert.Equal("Description: eHTMLField *", Render(fields[8]));
            Assert.Equal(0, errorStatus);
        }

        [Fact]
        public void ValidChoiceValidates()
        {
            Connect();
            // Resolved with reason Fixed is a valid pair, so the result is 1 with no error.
            Assert.Equal(1, Validate("2", "System.State=Resolved", "System.Reason=Fixed"));
            Assert.Equal(0, errorStatus);
            Assert.Null(errorMsg);
        }

        [Theory]
        [InlineData("System.Title=", 1, 1, "A required field was left blank: Title")]
        [InlineData("System.State=Resolved", 0, 0, "The following fields are set to invalid values: Reason")]
        public void InvalidChoiceIsReported(string choice, int valid, int status, string message)
        {
            Connect();
            Assert.Equal(valid, Validate("2", choice));
            Assert.Equal(status, errorStatus);
            Assert.Equal(message, errorMsg);
        }

        [Fact]
        public void AttachingWithAFixLinksTheFileAndSavesTheChoice()
        {
            Connect();
            // Attaching with a fix saves the state and reason and adds a hyperlink. The details
            // read afterwards show all three.
            Assert.Empty(Attach(new[] { new[] { Web, "2" } }, "src/a.cs", 3, "System.State=Resolved", "System.Reason=Fixed"));
            Assert.Equal(0, errorStatus);

            mSSCMIPIssue issue;
            mSSCMIPCustomField[] fields = Details("2", out issue);
            Assert.Equal("Resolved", issue.mStatus);
            Assert.StartsWith("Reason: eDropdown *Fixed,", Render(fields[0]));
            // The link target is built from the SCM host and port, the branch, the repository path
            // and the file, and its comment is "Version 3".
            Assert.Contains("<a href=\"sscm://scm.local:4900//main//WebApp/src/a.cs\">sscm://scm.local:4900//main//WebApp/src/a.cs</a></td><td>Version 3</td>",
                            fields.Single(f => f.mFieldId == "Links").aCustomFieldValues[0].mDisplayValue);
        }

        [Fact]
        public void AttachingAgainUpdatesTheCommentOfTheOneLink()
        {
            Connect();
            Connect(Tfs, "");
            Attach(new[] { new[] { Web, "10" } }, "src/a.cs", 1);
            // The second attach of the same file to the same item must not fail.
            Assert.Empty(Attach(new[] { new[] { Web, "10" } }, "src/a.cs", 2));

            string links = DetailsHtml("10", "Links");
            Assert.Contains("<a href=\"http://Surround SCM - //main//WebApp/src/a.cs\">http://Surround SCM - //main//WebApp/src/a.cs</a></td><td>Version 2</td>", links);
            // Splitting on the link's closing text and skipping the first piece leaves one piece
            // per link, so exactly one link remains and its comment is now Version 2.
            Assert.Single(links.Split("src/a.cs</a>").Skip(1));
        }

        [Fact]
        public void FailedAttachmentsAreListedWhileTheOtherIssuesAreDone()
        {
            Connect();
            // Four targets: a non-numeric id, an unknown connection, a missing item, and item 2,
            // which should still be linked.
            string[] failed = Attach(new[] { new[] { Web, "abc" }, new[] { "TFS/Nope", "1" }, new[] { Web, "999" }, new[] { Web, "2" } }, "src/b.cs", 1);

            Assert.Equal(new[]
            {
                "abc " + Web + " The work item ID number is invalid.",
                "1 TFS/Nope Information for the specified project collection or team project could not be found. (TFS/Nope)",
                "999 " + Web + " Could not retrieve requested work item from the server."
            }, failed);
            // Failures are reported per issue, so the call as a whole still ends with status 0.
            Assert.Equal(0, errorStatus);
            Assert.Contains("src/b.cs", DetailsHtml("2", "Links"));
        }
    }
}
