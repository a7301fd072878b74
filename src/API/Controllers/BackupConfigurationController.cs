/*
 * Serves read, write and helper endpoints for backup configurations under
 * v1.0/backup-configuration, all marked RequiresValidLoginTicket(true). Reads go through
 * IBackupConfigurationManager and cast domain objects to BackupConfigurationViewModel. The
 * single-item read also replaces the schedule with one computed for the current UTC time by a
 * BackupManager built from the injected authorization manager. Create and update both normalize
 * file-path values, then write the configuration, its include and exclude file lists, its schedule
 * and its email preferences in that order. Browse resolves a machine agent and a backup, then asks
 * the agent to list files inside that backup's snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using api.Results;
using ObjectResult = api.Results.ObjectResult;
using API.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dorrevio.Net.DataAccess.Agents;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudDBaaS.V1;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.Managers.DorrevioDBaaS;
using Dorrevio.Net.Models;
using Dorrevio.Net.Services.Attributes;
using Dorrevio.Net.Services.Errors;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels.Backups;
using Dorrevio.Net.ViewModels.BackupsAndRestores;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.DataAccess.Backups;
using Dorrevio.Net.DataAccess.BackupsAndRestores;
using Dorrevio.Net.Models.BackupsAndRestores;

namespace api.Controllers
{
    [Route("v1.0/backup-configuration")]
    [ApiController]
    public class BackupConfigurationController : DorrevioControllerBase
    {
        /// <summary>
        /// Injected manager used for every read and write of configurations, file lists, schedules
        /// and email preferences.
        /// </summary>
        private readonly IBackupConfigurationManager _backupConfigManager;
        /// <summary>
        /// Built in the constructor from the injected authorization manager; used for the active
        /// schedule lookup and for finding a backup by entity id and datacenter.
        /// </summary>
        private readonly BackupManager _backupManager;
        private readonly IAgentManager _agentManager;

        public BackupConfigurationController(IBackupConfigurationManager backupConfigurationManager, IAuthorizationManager authorizationManager, IAgentManager agentManager)
        {
            _backupConfigManager = backupConfigurationManager;
            _backupManager = new BackupManager(authorizationManager);
            _agentManager = agentManager;
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet]
        public ActionResult GetBackupConfigurationForCurrentProject()
        {
            using (new ScopeLog())
            {
                var configurations = _backupConfigManager.GetBackupConfigurationForCurrentProject();
                // Each item is converted with the explicit BackupConfigurationViewModel cast, and
                // the list is materialized before being wrapped.
                return new ObjectResult(configurations.Select(x => (BackupConfigurationViewModel)x).ToList());
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet("{backupConfigurationId}")]
        public ActionResult GetBackupConfiguration(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                BackupConfigurationDetails backupConfiguration = _backupConfigManager.GetBackupConfiguration(backupConfigurationId);

                // Both a missing and a soft-deleted configuration (Config.IsDeleted) answer 404
                // with APIErrors.NOT_FOUND, and Enable and CreateBackupConfiguration return
                // through this method, so they answer the same way.
                if (backupConfiguration != null)
                {
                    if (backupConfiguration.Config.IsDeleted)
                    {
                        return StatusCode(StatusCodes.Status404NotFound, APIErrors.NOT_FOUND);
                    }

                    // The stored schedule on the returned object is replaced by the one
                    // GetActiveBackupConfigurationScheduleTime computes from it and
                    // DateTime.UtcNow, so the response reflects the time of the request.
                    backupConfiguration.Schedule = _backupManager.GetActiveBackupConfigurationScheduleTime(backupConfiguration.Schedule, DateTime.UtcNow);
                    return new ObjectResult((BackupConfigurationViewModel)backupConfiguration);
                }

                return StatusCode(StatusCodes.Status404NotFound, APIErrors.NOT_FOUND);
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet("system/{machineAgentId}")]
        public ActionResult GetBackupConfigurationForMachine(int machineAgentId)
        {
            using (new ScopeLog())
            {
                var configurations = _backupConfigManager.GetBackupConfigurationsForMachineAgent(machineAgentId);
                return new ObjectResult(configurations.Select(x => (BackupConfigurationViewModel)x).ToList());
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet("databases/{backupConfigurationId}")]
        public ActionResult GetBackupDatabases(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                List<database> databases = new();
                // An id of 0 skips the lookup and returns an empty list with 200; any other id
                // reads the configuration and passes its source machine's MachineName to
                // DorrevioDBaaSManager as the instance id.
                if (backupConfigurationId != 0)
                {
                    var backupconfig = _backupConfigManager.GetBackupConfiguration(backupConfigurationId);
                    string instanceID = backupconfig.Config.SourceMachine.MachineName;
                    databases = DorrevioDBaaSManager.GetInstanceDatabases(instanceID);
                }
                return new ObjectResult(databases);
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpPost("browse")]
        public ActionResult Browse([FromForm] BrowseFilesViewModel viewModel)
        {
            using (new ScopeLog())
            {
                ActionResult result;
                if (ModelState.IsValid)
                {
                    MachineAgent machineAgent = _agentManager.GetMachineAgent(viewModel.MachineAgentId);

                    if (machineAgent != null)
                    {
                        // The agent's status string must equal the name of AgentStatus.ACTIVE
                        // exactly; an unknown agent and an agent in any other status both give 400
                        // with BACKUP_CANNOT_START.
                        if (machineAgent.Status == AgentStatus.ACTIVE.ToString())
                        {
                            string whereAmI = DorrevioUtil.GetWhereAmI();
                            // An empty or missing SourceDatacenter is replaced by the value of
                            // DorrevioUtil.GetWhereAmI before the backup lookup, so the lookup
                            // always gets a datacenter.
                            viewModel.SourceDatacenter = string.IsNullOrEmpty(viewModel.SourceDatacenter) ? whereAmI : viewModel.SourceDatacenter;
                            Backup backup = _backupManager.GetBackup(viewModel.EntityId, viewModel.SourceDatacenter);
                            // Without an agent key or a matching backup the request gets a plain
                            // 400 with no specific error code, unlike the agent checks that
                            // follow.
                            if (!string.IsNullOrEmpty(machineAgent.AgentKey) && backup != null)
                            {
                                AgentManager manager = new AgentManager(machineAgent.AgentKey);
                                // The pattern arrives URL-escaped, e.g. "%2Fvar%2Flog" becomes
                                // "/var/log"; a null or empty pattern is sent as an empty string.
                                string requestPattern = string.IsNullOrEmpty(viewModel.Pattern) ? "" : Uri.UnescapeDataString(viewModel.Pattern);
                                // The string returned by BrowseBackup is wrapped in ObjectResult
                                // as is, without being parsed here.
                                string browseJSONResult = manager.BrowseBackup(backup.BackupConfigurationId, backup.SnapshotId, requestPattern, viewModel.EncryptedPassword, backup.SourceMachine);
                                result = new ObjectResult(browseJSONResult);
                            }
                            else
                            {
                                result = Return400WithValidationMessages();
                            }
                        }
                        else
                        {
                            result = Return400WithValidationMessages(APIErrors.BACKUP_CANNOT_START);
                        }
                    }
                    else
                    {
                        result = Return400WithValidationMessages(APIErrors.BACKUP_CANNOT_START);
                    }
                }
                else
                {
                    result = Return400WithValidationMessages();
                }
                return result;
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpPost("enable/{backupConfigurationId}")]
        public ActionResult Enable([FromForm] BackupConfigurationEnableViewModel viewModel, int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                if (!ModelState.IsValid)
                {
                    return Return400WithValidationMessages();
                }

                // After the flag is written the action answers through GetBackupConfiguration, so
                // the client gets the refreshed view model, or 404 if the id is unknown or
                // deleted.
                _backupConfigManager.UpdateActive(backupConfigurationId, viewModel.Enable);

                return GetBackupConfiguration(backupConfigurationId);
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpPost]
        public ActionResult CreateBackupConfiguration(BackupConfigurationViewModel viewModel)
        {
            using (new ScopeLog())
            {
                ActionResult result;

                if (ModelState.IsValid)
                {
                    // Null FilePathEncoded values become empty strings before conversion;
                    // Inclusions is enumerated directly while Exclusions is checked for null
                    // first.
                    foreach (BackupRestoreFileViewModel include in viewModel.Inclusions)
                    {
                        if (include.FilePathEncoded == null)
                        {
                            include.FilePathEncoded = "";
                        }
                    }
                    if (viewModel.Exclusions != null)
                    {
                        foreach (BackupRestoreFileViewModel exclude in viewModel.Exclusions)
                        {
                            if (exclude.FilePathEncoded == null)
                            {
                                exclude.FilePathEncoded = "";
                            }
                        }
                    }

                    var machineAgent = _agentManager.GetMachineAgent(viewModel.MachineAgentId);
                    // Only an agent that exists and is flagged deleted is rejected; a null agent
                    // passes and becomes a null SourceMachine.
                    if (machineAgent != null && machineAgent.IsDeleted)
                    {
                        return Return400WithValidationMessages(APIErrors.MACHINE_DELETED);
                    }

                    BackupConfiguration backupConfiguration = (BackupConfiguration)viewModel;
                    // New configurations always start active, whatever the request says.
                    backupConfiguration.IsActive = true;
                    backupConfiguration.SourceMachine = machineAgent;
                    var newBackupConfigurationId = _backupConfigManager.CreateBackupConfiguration(backupConfiguration);
                    // The new id is written back onto the view model before the schedule and
                    // email-preference casts below, so conversions that read BackupConfigurationId
                    // see the created record's id.
                    viewModel.BackupConfigurationId = newBackupConfigurationId;

                    // Select is lazy, so each file view model is converted only when
                    // SetBackupConfigurationFiles enumerates it; null exclusions are passed on as
                    // null.
                    IEnumerable<BackupRestoreFile> inclusions = viewModel.Inclusions.Select(f => (BackupRestoreFile)f);
                    IEnumerable<BackupRestoreFile> exclusions = viewModel.Exclusions == null ? null : viewModel.Exclusions.Select(f => (BackupRestoreFile)f);
                    _backupConfigManager.SetBackupConfigurationFiles(newBackupConfigurationId, inclusions, exclusions);
                    //Create schedule for the backup
                    BackupConfigurationSchedule backupConfigurationSchedule = (BackupConfigurationSchedule)viewModel;
                    _backupConfigManager.CreateBackupConfigurationSchedule(backupConfigurationSchedule);

                    //create email preferences for this schedule
                    EmailPreferences ep = (EmailPreferences)viewModel;
                    _backupConfigManager.InsertUpdateEmailPreferences(ep);

                    // The response is the configuration as read back after creation, including the
                    // computed active schedule, rather than the request echoed back.
                    result = GetBackupConfiguration(newBackupConfigurationId);
                }
                else
                {
                    result = Return400WithValidationMessages();
                }
                return result;
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpPut("{backupConfigurationId}")]
        public ActionResult UpdateBackupConfiguration(BackupConfigurationViewModel viewModel)
        {
            // The record to change is taken from viewModel.BackupConfigurationId, since no
            // parameter here binds the backupConfigurationId route segment. The steps mirror
            // CreateBackupConfiguration with updates in place of inserts, and success answers 200
            // with no body.
            ActionResult result;

            if (ModelState.IsValid)
            {
                foreach (BackupRestoreFileViewModel include in viewModel.Inclusions)
                {
                    if (include.FilePathEncoded == null)
                    {
                        include.FilePathEncoded = "";
                    }
                }
                if (viewModel.Exclusions != null)
                {
                    foreach (BackupRestoreFileViewModel exclude in viewModel.Exclusions)
                    {
                        if (exclude.FilePathEncoded == null)
                        {
                            exclude.FilePathEncoded = "";
                        }
                    }
                }

                _backupConfigManager.UpdateBackupConfiguration((BackupConfiguration)viewModel);

                IEnumerable<BackupRestoreFile> inclusions = viewModel.Inclusions.Select(f => (BackupRestoreFile)f);
                IEnumerable<BackupRestoreFile> exclusions = viewModel.Exclusions == null ? null : viewModel.Exclusions.Select(f => (BackupRestoreFile)f);
                _backupConfigManager.SetBackupConfigurationFiles(viewModel.BackupConfigurationId, inclusions, exclusions);

                //Update Schedule
                _backupConfigManager.UpdateBackupConfigurationSchedule((BackupConfigurationSchedule)viewModel);
                EmailPreferences ep = (EmailPreferences)viewModel;
                _backupConfigManager.InsertUpdateEmailPreferences(ep);
                result = Ok();
            }
            else
            {
                result = Return400WithValidationMessages();
            }
            return result;
        }

        [RequiresValidLoginTicket(true)]
        [HttpDelete("{backupConfigurationId}")]
        public ActionResult DeleteBackupConfiguration(int backupConfigurationId)
        {

            // No lookup precedes the delete; 200 with no body is returned once the manager call
            // returns.
            _backupConfigManager.DeleteBackupConfiguration(backupConfigurationId);

            return Ok();
        }



    }
}
