/*
 * Models a configuration's file entries and its email notification settings. The same
 * BackupRestoreFile type serves inclusions and exclusions, told apart by the data-access flag.
 */
namespace Dorrevio.Net.Models.BackupsAndRestores
{
    public enum FileItemType
    {
        File,
        Folder
    }

    public class BackupRestoreFile
    {
        public string FilePath { get; set; }
        public string FilePathEncoded { get; set; }
        public FileItemType FileItemType { get; set; }
    }

    public class EmailPreferences
    {
        public int BackupConfigurationId { get; set; }
        public string NotifyRecipients { get; set; }
        public bool NotifySuccess { get; set; }
        public bool NotifyFailure { get; set; }
    }
}
