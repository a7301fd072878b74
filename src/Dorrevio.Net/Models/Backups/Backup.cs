namespace Dorrevio.Net.Models.Backups
{
    public class Backup
    {
        public int ID { get; set; }
        public int BackupConfigurationId { get; set; }
        public long SnapshotId { get; set; }
        public string SourceMachine { get; set; }
    }
}
