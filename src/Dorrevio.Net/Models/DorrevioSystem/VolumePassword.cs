namespace Dorrevio.Net.Models.DorrevioSystem
{
    public class CreateVolumePassword
    {
        public int MachineAgentId { get; set; }
        public string EncryptedPasswordHex { get; set; }
    }

    public class ChangeVolumePassword : CreateVolumePassword
    {
    }

    /// <summary>
    /// The agent's word that it carried out a volume password task.
    /// </summary>
    public class AgentConfirmation
    {
        public int TaskId { get; set; }
    }
}
