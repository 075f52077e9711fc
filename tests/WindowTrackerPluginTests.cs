/*
 * Loads the real plug-ins through TestHost and checks the document retrievers and status providers
 * they register. The browser tests share one host for their class. They send JSON messages to the
 * socket plug-in on a fixed local port, poll the retriever until the document shows up, and in one
 * test make a cached message look older by reflection. The custom-title tests cover the rules
 * file: creating the default, reloading after an edit, how lines are parsed, and moving an older
 * file to the content folder. The last class checks that two retrievers return nothing for an
 * unrelated process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentTracking;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Plugins.CustomTitle;
using Plugins.Socket;
using WebSocketSharp;
using Xunit;

namespace Tests
{
    public class BrowserSocketTests
    {
        /// <summary>
        /// One static host serves the whole class, so the plug-in and its port are set up once;
        /// since DocumentSocketServer.DocumentCache is static, each test uses its own process name
        /// (chrome, vivaldi) to keep their entries apart.
        /// </summary>
        private static readonly TestHost Host = new TestHost("Plugins.Socket.dll");

        private static void Send(string json)
        {
            // Each message opens its own connection and closes it on dispose; the server handles
            // the message separately, so callers poll rather than read straight away.
            using (var client = new WebSocket("ws://127.0.0.1:42870/Document"))
            {
                client.Connect();
                client.Send(json);
            }
        }

        private static DocumentInfo WaitForDocument(IDocumentRetreiver retriever, string processName)
        {
            var stopwatch = Stopwatch.StartNew();
            DocumentInfo document;
            // Polls every 50 ms for up to 5 seconds and returns null on timeout, which makes the
            // caller's assertions fail.
            while ((document = retriever.GetDocument(TestHost.App(processName))) == null && stopwatch.ElapsedMilliseconds < 5000)
                Thread.Sleep(50);
            return document;
        }

        [Fact]
        public void ExtensionMessageNamesTheSiteAndPrivateWindow()
        {
            var retriever = Host.Container.GetAllInstances<IDocumentRetreiver>().Single();
            var statusProvider = Host.Container.GetAllInstances<IApplicationStatusProvider>().Single();

            // The URL has a port and a query: the group name keeps host and port
            // (docs.example.com:8443), while the document name is the host alone.
            Send("{\"ProcessName\":\"chrome\",\"Title\":\"Docs\",\"Url\":\"https://docs.example.com:8443/a?b=1\",\"IsPrivate\":true}");
            var document = WaitForDocument(retriever, "chrome");

            Assert.Equal("docs.example.com:8443", document.DocumentGroupName);
            Assert.Equal("docs.example.com", document.DocumentName);
            Assert.Equal(DocumentTypes.WebSite, document.DocumentType);
            Assert.Equal("Docs", document.Title);
            // IsPrivate true in the message is what makes chrome report Private; no real window is
            // involved, so IntPtr.Zero is passed.
            Assert.Equal(ApplicationStatus.Private, statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = "chrome" }, IntPtr.Zero));
            // No message was sent for opera, so it has neither a document nor a status.
            Assert.Null(retriever.GetDocument(TestHost.App("opera")));
            Assert.Equal(ApplicationStatus.None, statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = "opera" }, IntPtr.Zero));
        }

        [Fact]
        public void MessageOlderThanTenSecondsIsIgnored()
        {
            var retriever = Host.Container.GetAllInstances<IDocumentRetreiver>().Single();
            Send("{\"ProcessName\":\"vivaldi\",\"Title\":\"Old\",\"Url\":\"https://old.example.com/\",\"IsPrivate\":true}");
            Assert.NotNull(WaitForDocument(retriever, "vivaldi"));

            // Setting the private _added field to 11 seconds ago puts the entry past the
            // ten-second limit without waiting; this depends on that field's name.
            typeof(BrowserMessageContainer).GetField("_added", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(DocumentSocketServer.DocumentCache["vivaldi"], DateTime.Now.AddSeconds(-11));

            // Both the document lookup and IsPrivate then treat the aged entry as absent.
            Assert.Null(retriever.GetDocument(TestHost.App("vivaldi")));
            Assert.False(DocumentSocketServer.IsPrivate("vivaldi"));
        }
    }

    public class CustomTitleTests
    {
        private static string RulesFile(TestHost host)
        {
            // The plug-in's rules live under PluginContent/Plugins.CustomTitle in the host's data
            // folder.
            return Path.Combine(host.DataDir, "PluginContent", "Plugins.CustomTitle", "CustomTitle.txt");
        }

        [Fact]
        public void DefaultRulesFileIsCreatedAndEditsReloadTheRules()
        {
            var host = new TestHost("Plugins.CustomTitle.dll");
            var retriever = host.Container.GetAllInstances<IDocumentRetreiver>().Single();
            // A fresh host writes a default file starting with a comment line, and that default
            // has no rule matching the ssms title.
            Assert.StartsWith("#This file is included", File.ReadAllText(RulesFile(host)));
            Assert.Null(retriever.GetDocument(TestHost.App("ssms", "Sales - Microsoft SQL Server Management Studio")));

            // A rule is a process name, a tab and a regex; the loop waits up to 10 seconds for the
            // edited file to be reloaded.
            File.AppendAllText(RulesFile(host), "ssms\t(.*) - Microsoft SQL Server Management Studio\n");
            var stopwatch = Stopwatch.StartNew();
            DocumentInfo document;
            while ((document = retriever.GetDocument(TestHost.App("ssms", "Sales - Microsoft SQL Server Management Studio"))) == null && stopwatch.ElapsedMilliseconds < 10000)
                Thread.Sleep(100);

            // With a single pattern, its captured "Sales" is used as both the group and the
            // document name.
            Assert.Equal("Sales", document.DocumentGroupName);
            Assert.Equal("Sales", document.DocumentName);
            Assert.Equal(DocumentTypes.File, document.DocumentType);
        }

        [Fact]
        public void RulesSkipCommentsTakeTheFirstNonEmptyGroupAndPreferLocalRules()
        {
            var commonDir = TestHost.NewTempDir();
            var localDir = TestHost.NewTempDir();
            // The local file has a commented-out rule, a line with an empty process name, and an
            // app rule with two patterns. For "bbb - report", (a)? captures nothing and (b+)
            // captures "bbb", so the first non-empty group gives the group; the second pattern
            // gives "report".
            File.WriteAllText(Path.Combine(localDir, "CustomTitle.txt"),
                "#app\t(.*)\n\tnoname\napp\t(a)?(b+)\t- (\\w+)$\n");
            // The common file also has an app rule that would return the whole title, so the
            // result above shows local rules win; "other" exists only here.
            File.WriteAllText(Path.Combine(commonDir, "CustomTitle.txt"), "app\t(.*)\nother\t(x)\n");
            var retriever = new CustomTitleRetreiver(commonDir, localDir);

            // "APP" matching the "app" rule shows that process names are compared without regard
            // to case.
            var document = retriever.GetDocument(TestHost.App("APP", "bbb - report"));
            Assert.Equal("bbb", document.DocumentGroupName);
            Assert.Equal("report", document.DocumentName);

            var unmatched = retriever.GetDocument(TestHost.App("other", "nothing"));
            // The other rule's pattern does not match "nothing", yet a document with an empty
            // group name is returned rather than null.
            Assert.Equal("", unmatched.DocumentGroupName);
            // A line starting with "#" is a comment, not a rule for a process named "#app".
            Assert.Null(retriever.GetDocument(TestHost.App("#app", "x")));
            retriever.Dispose();
        }

        /// <summary>
        /// Writes an old-style file under Plugins in a new data folder and, if newText is given, a
        /// file in the content folder. It then creates and disposes the registrator so its start-up
        /// runs, and returns the old path with the new path as an out value.
        /// </summary>
        private static string StartWithOldFile(string oldText, string newText, out string newPath)
        {
            var dataDir = TestHost.NewTempDir();
            var contentDir = Path.Combine(dataDir, "content");
            var oldPath = Path.Combine(dataDir, "Plugins", "CustomTitle.txt");
            newPath = Path.Combine(contentDir, "CustomTitle.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(oldPath));
            File.WriteAllText(oldPath, oldText);
            if (newText != null)
            {
                Directory.CreateDirectory(contentDir);
                File.WriteAllText(newPath, newText);
            }
            var context = new PluginContext(typeof(CustomTitleRetreiver).Assembly, contentDir);
            new Plugins.CustomTitle.PluginRegistrator(new GlobalAppSettingsSnapshot(dataDir), new ServiceContainer(), context).Dispose();
            return oldPath;
        }

        [Fact]
        public void OldRulesFileMigration()
        {
            string newPath;
            // The default text from a fresh host stands for an unedited rules file.
            var defaultText = File.ReadAllText(RulesFile(new TestHost("Plugins.CustomTitle.dll")));

            // Old default file and no new file: the old file is moved to the new place unchanged.
            var oldPath = StartWithOldFile(defaultText, null, out newPath);
            Assert.False(File.Exists(oldPath));
            Assert.Equal(defaultText, File.ReadAllText(newPath));

            oldPath = StartWithOldFile("mine\t(.*)\n", null, out newPath);
            Assert.False(File.Exists(oldPath));
            Assert.Equal("mine\t(.*)\n", File.ReadAllText(newPath));

            // Old edited file and a default new one: the old content replaces the default and the
            // old file is removed.
            oldPath = StartWithOldFile("mine\t(.*)\n", defaultText, out newPath);
            Assert.False(File.Exists(oldPath));
            Assert.Equal("mine\t(.*)\n", File.ReadAllText(newPath));

            // Both files edited: the new file is kept and the old one stays where it was.
            oldPath = StartWithOldFile("mine\t(.*)\n", "theirs\t(.*)\n", out newPath);
            Assert.True(File.Exists(oldPath));
            Assert.Equal("theirs\t(.*)\n", File.ReadAllText(newPath));
        }
    }

    public class ComDocumentRetrieverTests
    {
        [Fact]
        public void OtherProcessesGetNoDocumentWithoutReachingCom()
        {
            var host = new TestHost("Plugins.AutoCAD.dll", "Plugins.RobotStructuralAnalysis.dll");
            var retrievers = host.Container.GetAllInstances<IDocumentRetreiver>();

            // Sorting by type name makes the check independent of load and registration order.
            Assert.Equal(new[] { "AutoCADRetriever", "RobotStructuralAnalysisRetriever" }, retrievers.Select(r => r.GetType().Name).OrderBy(n => n));
            // Even a title with a .dwg name gives no document when the process is notepad.
            Assert.All(retrievers, r => Assert.Null(r.GetDocument(TestHost.App("notepad", "x.dwg"))));
        }
    }
}
