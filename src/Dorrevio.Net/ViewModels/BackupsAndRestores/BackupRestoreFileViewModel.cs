/*
 * One entry in a backup or restore file list, holding FilePath, FilePathEncoded and its
 * FileItemType; it casts to the BackupRestoreFile model through Copy<T>().
 */
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Services.Extensions;

namespace Dorrevio.Net.ViewModels.BackupsAndRestores
{
    public class BackupRestoreFileViewModel
    {
        public string FilePath { get; set; }
        public string FilePathEncoded { get; set; }
        public FileItemType FileItemType { get; set; }

        public static explicit operator BackupRestoreFile(BackupRestoreFileViewModel viewModel) => viewModel.Copy<BackupRestoreFile>();
    }
}
