/*
 * Shape for one backup configuration, which the domain keeps in several parts: the configuration
 * itself, its schedule, its e-mail preferences and its inclusion and exclusion file lists. Reading
 * flattens a BackupConfigurationDetails into this one object. Writing splits the same object back
 * into BackupConfiguration, BackupConfigurationSchedule and EmailPreferences through three
 * separate casts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Services.Extensions;
using Dorrevio.Net.ViewModels.BackupsAndRestores;

namespace Dorrevio.Net.ViewModels.Backups
{
    public class BackupConfigurationViewModel
    {
        public int BackupConfigurationId { get; set; }
        [Required]
        public int MachineAgentId { get; set; }
        [Required]
        public string BackupConfigurationName { get; set; }
        public bool IsActive { get; set; }
        public Frequency Frequency { get; set; }
        public int StartTimeHour { get; set; }
        public int StartTimeMinute { get; set; }
        public int DayOfWeekId { get; set; }
        public int HourInterval { get; set; }
        public DateTime? NextScheduledRunTime { get; set; }
        public string NotifyRecipients { get; set; }
        public bool NotifySuccess { get; set; }
        public bool NotifyFailure { get; set; }
        [Required]
        public List<BackupRestoreFileViewModel> Inclusions { get; set; }
        public List<BackupRestoreFileViewModel> Exclusions { get; set; }

        public static explicit operator BackupConfigurationViewModel(BackupConfigurationDetails details)
        {
            var viewModel = details.Config.Copy<BackupConfigurationViewModel>();
            // Order matters: the schedule and then the e-mail preferences are written onto the
            // object Copy built from Config. If a step writes a property that an earlier step also
            // set, the later value is kept.
            details.Schedule.CopyTo(viewModel);
            details.EmailPreferences.CopyTo(viewModel);
            // File lists are assigned last as new lists, with each entry converted. A null
            // Inclusions or Exclusions on details makes Select throw ArgumentNullException.
            viewModel.Inclusions = details.Inclusions.Select(f => f.Copy<BackupRestoreFileViewModel>()).ToList();
            viewModel.Exclusions = details.Exclusions.Select(f => f.Copy<BackupRestoreFileViewModel>()).ToList();
            return viewModel;
        }

        public static explicit operator BackupConfiguration(BackupConfigurationViewModel viewModel) => viewModel.Copy<BackupConfiguration>();

        public static explicit operator BackupConfigurationSchedule(BackupConfigurationViewModel viewModel) => viewModel.Copy<BackupConfigurationSchedule>();

        public static explicit operator EmailPreferences(BackupConfigurationViewModel viewModel) => viewModel.Copy<EmailPreferences>();
    }

    public class BackupConfigurationEnableViewModel
    {
        public bool Enable { get; set; }
    }
}
