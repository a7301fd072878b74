/*
 * Holds the request and response shapes for the backup endpoints, with data-annotation checks on
 * incoming ids, plus read models built from Backup and RestorableBackup entities.
 * ObjectExtensions.Copy fills the read models by matching properties on name and assignable type.
 * Renaming a property here or on the entity therefore silently stops that value from being copied.
 * BackupViewModel and its two subclasses share From, which also maps the entity's ID onto
 * BackupId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Services.Extensions;

namespace Dorrevio.Net.ViewModels.Backups
{
    public class BackupActionViewModel
    {
        /// <summary>
        /// A minimum of 1 rejects 0, which is what a missing int binds to, as well as negative ids.
        /// </summary>
        [Range(1, int.MaxValue)]
        public int BackupId { get; set; }
    }

    public class BackupStartActionViewModel
    {
        [Range(1, int.MaxValue)]
        public int BackupConfigurationId { get; set; }
    }

    public class BackupActionRequestViewModel
    {
        /// <summary>
        /// Start (Id is a backup configuration's) or Stop (Id is a backup's).
        /// </summary>
        [Required, EnumDataType(typeof(BackupAction))]
        public string Action { get; set; }
        /// <summary>
        /// Has no range check. Which entity this id names depends on Action.
        /// </summary>
        public int Id { get; set; }
    }

    public class MissedBackupViewModel
    {
        [Range(1, int.MaxValue)]
        public int BackupConfigurationId { get; set; }
        public DateTime ScheduledTime { get; set; }
        public string AccountId { get; set; }
    }

    public class BackupReportErrorsViewModel
    {
        public int Count { get; set; }
        public string ReasonCode { get; set; }
        public string Diagnostics { get; set; }
    }

    public class BackupReportViewModel
    {
        [Range(1, int.MaxValue)]
        public int BackupId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string AccountId { get; set; }
        /// <summary>
        /// A plain number here, while BackupViewModel uses the Backup.BackupState enum.
        /// </summary>
        public int CurrentState { get; set; }
        public DateTime StartedTime { get; set; }
        public DateTime EndedTime { get; set; }
        public long FilesBackedUp { get; set; }
        public long BytesBackedUp { get; set; }
        public long FilesSearched { get; set; }
        public long BytesSearched { get; set; }
        public long SnapshotId { get; set; }
        /// <summary>
        /// Error details arrive nested in their own object, while BackupViewModel holds similar
        /// values as flat properties.
        /// </summary>
        public BackupReportErrorsViewModel Errors { get; set; }
    }

    public class BackupViewModel
    {
        public int BackupId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string SourceMachine { get; set; }
        /// <summary>
        /// Copy fills this property only if the entity's State property can be assigned to
        /// Backup.BackupState.
        /// </summary>
        public Backup.BackupState State { get; set; }
        public DateTime StateChangeTime { get; set; }
        public DateTime? StartedTime { get; set; }
        public DateTime? EndedTime { get; set; }
        public long FilesSearched { get; set; }
        public long BytesSearched { get; set; }
        public long FilesBackedUp { get; set; }
        public long BytesBackedUp { get; set; }
        public long SnapshotId { get; set; }
        public int ErrorCount { get; set; }
        public string ReasonCode { get; set; }
        public string Diagnostics { get; set; }

        public static explicit operator BackupViewModel(Backup backup) => From<BackupViewModel>(backup);

        /// <summary>
        /// The backup must not be null: Copy returns null for a null source, and the next line
        /// would then throw. Creating T rather than BackupViewModel lets each subclass's cast
        /// return its own type.
        /// </summary>
        protected static T From<T>(Backup backup) where T : BackupViewModel, new()
        {
            var viewModel = backup.Copy<T>();
            // Set after copying because the entity's key is named ID, and Copy matches only
            // identical names.
            viewModel.BackupId = backup.ID;
            return viewModel;
        }
    }

    /// <summary>
    /// Adds no members of its own. Its cast goes through From, so the result is this type.
    /// </summary>
    public class CompletedBackupViewModel : BackupViewModel
    {
        public static explicit operator CompletedBackupViewModel(Backup backup) => From<CompletedBackupViewModel>(backup);
    }

    public class ShowBackupReportViewModel : BackupViewModel
    {
        public static explicit operator ShowBackupReportViewModel(Backup backup) => From<ShowBackupReportViewModel>(backup);
    }

    public class RestorableBackupViewModel
    {
        public int BackupId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        public int MachineAgentId { get; set; }
        public string MachineName { get; set; }
        public DateTime EndedTime { get; set; }
        public long SnapshotId { get; set; }

        /// <summary>
        /// Properties missing from RestorableBackup keep their defaults.
        /// </summary>
        public static explicit operator RestorableBackupViewModel(RestorableBackup backup) => backup.Copy<RestorableBackupViewModel>();
    }
}
