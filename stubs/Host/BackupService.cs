// Stand-in for the host's database backup: zips the database directory's files into one backup file.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Oblatix.ManicTime.Common.Backup
{
    public class BackupService
    {
        private const string TimestampFormat = "yyyyMMdd_HHmmss";

        /// <summary>
        /// With a timestamp the file is "name_timestamp.zip", else the name as given. An existing
        /// file is replaced only when overwriteOld is set; with a keep count, the oldest backups of
        /// the same name beyond it are deleted.
        /// </summary>
        public void Backup(string databaseDirectory, string backupDirectory, string name, DateTime? timestamp,
            bool overwriteOld, int? noOfBackupsToKeep, Action<string> report)
        {
            if (!Directory.Exists(databaseDirectory))
                throw new DirectoryNotFoundException("Database directory not found: " + databaseDirectory);

            Directory.CreateDirectory(backupDirectory);
            var backupPath = Path.Combine(backupDirectory, timestamp.HasValue ? name + "_" + timestamp.Value.ToString(TimestampFormat) + ".zip" : name);
            if (File.Exists(backupPath))
            {
                if (!overwriteOld)
                    throw new IOException("Backup already exists: " + backupPath);
                File.Delete(backupPath);
            }

            report("Backing up " + databaseDirectory + " to " + backupPath);
            using (var archive = ZipFile.Open(backupPath, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.GetFiles(databaseDirectory))
                {
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var entry = archive.CreateEntry(Path.GetFileName(file)).Open())
                        source.CopyTo(entry);
                }
            }
            report("Backup created: " + backupPath);

            if (noOfBackupsToKeep.HasValue && timestamp.HasValue)
            {
                var oldBackups = Directory.GetFiles(backupDirectory, name + "_*.zip")
                    .Where(f => Path.GetFileNameWithoutExtension(f).Length == name.Length + 1 + TimestampFormat.Length)
                    .OrderByDescending(Path.GetFileName)
                    .Skip(noOfBackupsToKeep.Value);
                foreach (var oldBackup in oldBackups)
                {
                    File.Delete(oldBackup);
                    report("Deleted old backup: " + oldBackup);
                }
            }
        }
    }
}
