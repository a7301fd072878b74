namespace Dorrevio.Net.ViewModels
{
    public class BrowseFilesViewModel
    {
        public int MachineAgentId { get; set; }

        /// <summary>
        /// The machine agent to browse, or the backup to browse.
        /// </summary>
        public int EntityId { get; set; }

        public string Pattern { get; set; }
        public string EncryptedPassword { get; set; }
        public string SourceDatacenter { get; set; }
    }
}
