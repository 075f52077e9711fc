/*
 * Turns an application's window title into a document group name and document name using
 * tab-separated rules read from two files, one local and one common. Rules are loaded lazily on
 * the first GetDocument call and cached in _rules. The first access to the local path also starts
 * a CustomTitleFileWatcher, whose Changed event clears the cache so the next call rereads both
 * files. GetDocument, the cache reset and Dispose share one lock.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentTracking;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using IDocumentRetreiver = ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver;
using DocumentInfo = ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DisableCaching, CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly string _commonRulesDir;
        private readonly string _localRulesDir;
        private CustomTitleFileWatcher _fileChangeWatcher;

        private string _localRulesFilePath;
        private string _commonRulesFilePath;
        /// <summary>
        /// Cached rule list; null means both files must be read again on next access.
        /// </summary>
        private Rule[] _rules;

        private string LocalRulesFilePath
        {
            get
            {
                // The field is assigned before CreateFileChangeWatcher runs, which reads this
                // property again; in the other order the getter would recurse.
                if (_localRulesFilePath == null)
                {
                    _localRulesFilePath = GetLocalRulesFilePath();
                    CreateFileChangeWatcher();
                }
                return _localRulesFilePath;
            }
        }
        private string CommonRulesFilePath { get { return _commonRulesFilePath ?? (_commonRulesFilePath = GetCommonRulesFilePath()); } }
        /// <summary>
        /// Rule does not override Equals, so Union keeps every rule, with local rules first;
        /// FirstOrDefault in GetDocument then prefers a local rule over a common one for the same
        /// process.
        /// </summary>
        private Rule[] Rules { get { return _rules ?? (_rules = GetRulesFromFile(LocalRulesFilePath).Union(GetRulesFromFile(CommonRulesFilePath)).ToArray()); } }

        private readonly object _syncRoot = new object();

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir)
        {
            _commonRulesDir = commonRulesDir;
            _localRulesDir = localRulesDir;
        }
        
        public DocumentInfo GetDocument(ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.ApplicationInfo application)
        {
            lock (_syncRoot)
            {
                if (Rules != null)
                {
                    // Only the first rule whose application name equals the process name, ignoring
                    // case, is used.
                    var rule = Rules.FirstOrDefault(r => string.Equals(application.ProcessName, r.ApplicationName, StringComparison.OrdinalIgnoreCase));
                    if (rule != null)
                    {
                        var documentGroupName = "";
                        var documentName = "";

                        // GroupRule comes from the rules file. For the title "Report.docx -
                        // Editor" and the pattern "(.*) - Editor", group 1 is "Report.docx".
                        var match = Regex.Match(application.WindowTitle, rule.GroupRule);

                        // Group 0 is the whole match, so at least one capture group is needed; the
                        // first group whose trimmed text is non-empty wins, and if all are empty
                        // the name stays "".
                        if (match.Success && match.Groups.Count >= 2)
                        {
                            for (var i = 1; i < match.Groups.Count; i++)
                            {
                                documentGroupName = match.Groups[i].ToString().Trim();
                                if (!string.IsNullOrEmpty(documentGroupName))
                                    break;
                            }
                        }

                        // ActivityRule is null when the rule line has only two tab-separated
                        // columns.
                        if (rule.ActivityRule != null)
                        {
                            var match1 = Regex.Match(application.WindowTitle, rule.ActivityRule);

                            if (match1.Success && match1.Groups.Count >= 2)
                            {
                                for (var i = 1; i < match1.Groups.Count; i++)
                                {
                                    documentName = match1.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(documentName))
                                        break;
                                }
                            }
                        }
                        else
                        {
                            // With no activity pattern, the group name also serves as the document
                            // name.
                            documentName = documentGroupName;
                        }

                        // A matched rule always yields a document, even if both names are empty
                        // because the patterns did not match.
                        return new DocumentInfo { DocumentGroupName = documentGroupName, DocumentName = documentName, DocumentType = DocumentTypes.File };
                    }
                }

                return null;
            }
        }
        
        public void Dispose()
        {
            lock (_syncRoot)
                DisposeFileChangeWatcher();
        }

        private void CreateFileChangeWatcher()
        {
            try
            {
                // Drops any earlier watcher so only one instance ever clears the cache.
                DisposeFileChangeWatcher();

                _fileChangeWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
                _fileChangeWatcher.Changed += FileChangeWatcher_Changed;
                _fileChangeWatcher.Start();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private void DisposeFileChangeWatcher()
        {
            if (_fileChangeWatcher != null)
            {
                _fileChangeWatcher.Stop();
                _fileChangeWatcher.Changed -= FileChangeWatcher_Changed;
                _fileChangeWatcher = null;
            }
        }

        private void FileChangeWatcher_Changed(object sender, EventArgs e)
        {
            lock (_syncRoot)
            {
                // Only the cache is reset; the files are reread on the next GetDocument, under the
                // same lock.
                _rules = null;
            }
        }

        private static Rule[] GetRulesFromFile(string path)
        {
            try
            {
                var rulesText = "";

                // A missing file leaves rulesText empty, which gives an empty rule array rather
                // than an error.
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (System.IO.File.Exists(path))
                    {
                        rulesText = System.IO.File.ReadAllText(path);
                    }
                });

                // Lines are split on Environment.NewLine. Comment lines starting with "#" are
                // dropped, as are lines with no tab or a tab in first position, because IndexOfAny
                // must be above 0.
                return rulesText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(r => !r.StartsWith("#"))
                    .Where(r => r.IndexOfAny(new[] { '\t' }) > 0)
                    .Select(r =>
                    {
                        var parts = r.Split(new [] { '\t' });
                        // "notepad<tab>(.*) - Notepad" becomes ApplicationName "notepad",
                        // GroupRule "(.*) - Notepad" and ActivityRule null; any columns after the
                        // third are ignored.
                        return new Rule() { ApplicationName = parts[0].Trim(), GroupRule = parts[1].Trim(), ActivityRule = (parts.Length > 2 ? parts[2].Trim() : null) };
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }

            // Read or parse failures are logged and yield no rules from this file.
            return new Rule[] { };
        }

        public string GetCommonRulesFilePath()
        {
            return System.IO.Path.Combine(_commonRulesDir, "CustomTitle.txt");
        }

        public string GetLocalRulesFilePath()
        {
            return System.IO.Path.Combine(_localRulesDir, "CustomTitle.txt");
        }

        private class Rule
        {
            public string ApplicationName { get; set; }
            public string GroupRule { get; set; }
            public string ActivityRule { get; set; }
        }
    }
}
