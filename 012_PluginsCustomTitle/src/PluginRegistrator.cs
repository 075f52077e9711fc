/*
 * Plugin entry point that creates the custom title retriever and registers it as a document
 * retriever. It then prepares the local rules file by migrating a rules file from the old data
 * directory location, and writes the bundled default rules when no local file exists. All file
 * operations log their errors instead of throwing, so registration still completes. Disposing the
 * plugin stops the retriever's file watcher.
 */
using System;
using System.IO;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class PluginRegistrator : IDisposable
    {
        private readonly CustomTitleRetreiver _customTitleRetreiver;

        public PluginRegistrator(
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            IServiceRegistry serviceRegistry,
            PluginContext pluginContext)
        {
            // The assembly directory supplies the common rules file and the content directory
            // supplies the local one.
            _customTitleRetreiver = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir);

            // Registration can precede the file setup below because the retriever reads its files
            // only on first use.
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(_customTitleRetreiver);

            // Migration runs before default creation so an existing customised file is moved into
            // place instead of being blocked by a freshly written default.
            MigrateOldRulesFileIfExists(System.IO.Path.Combine(appSettingsSnapshot.DataDir(), @"Plugins\CustomTitle.txt"), _customTitleRetreiver.GetLocalRulesFilePath());
            CreateLocalRulesFileIfNotExists(_customTitleRetreiver.GetLocalRulesFilePath());
        }

        private void MigrateOldRulesFileIfExists(string oldPath, string newPath)
        {
            try
            {
                if (File.Exists(oldPath))
                {
                    // An old file that still holds only the default text is deleted, not migrated.
                    if (File.ReadAllText(oldPath) == Resource.CustomTitleDefault)
                    {
                        File.Delete(oldPath);
                    }
                    else
                    {
                        // A customised old file replaces the new file only if the new one is
                        // absent or still default; if both are customised, both stay as they are.
                        if (!File.Exists(newPath))
                        {
                            EnsureDirectoryExistsForFile(newPath);

                            File.Move(oldPath, newPath );
                        }
                        else if (File.ReadAllText(newPath) == Resource.CustomTitleDefault)
                        {
                            File.Delete(newPath);
                            File.Move(oldPath, newPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private void CreateLocalRulesFileIfNotExists(string localRulesFilePath)
        {
            try
            {
                if (!File.Exists(localRulesFilePath))
                {
                    EnsureDirectoryExistsForFile(localRulesFilePath);

                    // Writes the embedded default rules text.
                    File.WriteAllText(localRulesFilePath, Resource.CustomTitleDefault);
                    ApplicationLog.WriteInfo("Default local rules file created: {0}", localRulesFilePath);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private static void EnsureDirectoryExistsForFile(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns null for a root path; CreateDirectory also creates any
            // missing parent directories.
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        public void Dispose()
        {
            // Stops and releases the file watcher held by the retriever.
            _customTitleRetreiver.Dispose();
        }
    }
}
