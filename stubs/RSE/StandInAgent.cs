// Stand-in for the backup agent on the far end of an RSE channel: answers the requests that want an answer.
// Browsing lists a folder of this machine; a volume password check compares the password with the newest
// one set for that volume on the channel.
using System.IO;
using System.Linq;
using System.Text.Json;
using Dorrevio.Net.Models.RSE;

namespace Dorrevio.Net.ExternalAPIs.RSE
{
    public static class StandInAgent
    {
        public static string Answer(string agentKey, RSEResponseEvent request)
        {
            var payload = JsonDocument.Parse(request.payload).RootElement;
            switch (request.type)
            {
                case "BrowseFolder":
                case "BrowseBackup":
                    return ListFolder(payload.GetProperty("Pattern").GetString());
                case "VerifyVolumePassword":
                    var uris = new[] { payload.GetProperty("Uri").GetString(), payload.GetProperty("FailoverUri").GetString() };
                    var newest = RSEService.GetEvents(agentKey, 0).Where(e => e.type == "EncryptVolume" || e.type == "ChangeVolumePassword")
                        .Select(e => JsonDocument.Parse(e.payload).RootElement)
                        .LastOrDefault(e => uris.Contains(e.GetProperty("Uri").GetString()));
                    bool matches = newest.ValueKind != JsonValueKind.Undefined && newest.GetProperty("EncryptedPasswordHex").GetString() == payload.GetProperty("EncryptedPasswordHex").GetString();
                    return JsonSerializer.Serialize(matches);
                default:
                    return null;
            }
        }

        private static string ListFolder(string path)
        {
            var folder = new DirectoryInfo(string.IsNullOrEmpty(path) ? "/" : path);
            var entries = folder.Exists ? folder.EnumerateFileSystemInfos().OrderBy(e => e.Name) : Enumerable.Empty<FileSystemInfo>();
            return JsonSerializer.Serialize(entries.Select(e => new
            {
                e.Name,
                e.FullName,
                Type = e is DirectoryInfo ? "Folder" : "File",
                Size = e is FileInfo file && file.Exists ? file.Length : 0
            }));
        }
    }
}
