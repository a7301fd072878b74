/*
 * Serves the v1.0/backup HTTP endpoints through which agents report the stages of a backup and
 * users start, stop and inspect backups. Each action runs inside a ScopeLog using block. Actions
 * that bind a body check ModelState first, then call BackupManager or the injected configuration,
 * agent or activity managers, and convert domain objects to view models through explicit casts.
 * startscheduled and a manual start create a backup record through InsertBackup and return its id,
 * which the queued, preparing, inprogress and report endpoints accept as BackupId.
 * action-requested sends work to the private StartManualBackup and StopBackup helpers.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Activity;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Services.Attributes;
using Dorrevio.Net.Services.Errors;
using Dorrevio.Net.Services.Extensions;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.ViewModels.Activity;
using Dorrevio.Net.ViewModels.Backups;
using log4net;
using Dorrevio.Net.Managers.Activity;
using System;
using System.Collections.Generic;
using System.Linq;
using API.Controllers;
using ObjectResult = api.Results.ObjectResult;

namespace api.Controllers
{
    /// <summary>
    /// Backup
    /// </summary>
    [Route("v1.0/backup")]
    [ApiController]
    public class BackupController : DorrevioControllerBase
    {
        /// <summary>
        /// Logging
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(BackupController));

        /// <summary>
        /// BackupManager
        /// </summary>
        private readonly BackupManager _backupManager;

        /// <summary>
        /// BackupConfigurationManager
        /// </summary>
        private readonly IBackupConfigurationManager _backupConfigurationManager;

        /// <summary>
        /// AgentManager
        /// </summary>
        private readonly IAgentManager _agentManager;

        /// <summary>
        /// IActivityManager
        /// </summary>
        private readonly IActivityManager _activityManager;

        /// <summary>
        /// Constructor for BackupController
        /// </summary>
        /// <param name="authorizationManager"></param>
        /// <param name="backupConfigurationManager"></param>
        /// <param name="agentManager"></param>
        /// <param name="activityManager"></param>
        public BackupController(IAuthorizationManager authorizationManager, IBackupConfigurationManager backupConfigurationManager, IAgentManager agentManager, IActivityManager activityManager)
        {
            // BackupManager is built here from the authorization manager, while the other three
            // managers come in through the constructor, so every controller instance holds its own
            // BackupManager.
            _backupManager = new BackupManager(authorizationManager);
            _backupConfigurationManager = backupConfigurationManager;
            _agentManager = agentManager;
            _activityManager = activityManager;
        }

        /// <summary>
        /// API endpoint for agent to report state of InProgress
        /// </summary>
        /// <param name="backupAction"></param>
        /// <returns></returns>
        [HttpPost("inprogress")]
        [RequiresValidLoginTicket(true)]
        public ActionResult InProgress(BackupActionViewModel backupAction)
        {
            using (new ScopeLog())
            {
                //Validate the inner model.
                if (ModelState.IsValid)
                {
                    // Sets the backup to InProgress and returns 204 with no body; the response
                    // carries no result from the update.
                    _backupManager.UpdateBackupState(backupAction.BackupId, Backup.BackupState.InProgress);
                    return NoContent();
                }
                else
                {
                    // Gathers every non-null error message from all ModelState entries and joins
                    // them with a bare comma, so errors "A" and "B" become "A,B"; the same
                    // expression recurs in the other validating actions.
                    string errorMessage = string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
                    return Return400WithValidationMessages(errorMessage);
                }
            }
        }

        /// <summary>
        /// API to get Backups Available for Restore
        /// </summary>
        /// <returns></returns>
        [HttpGet("availableforrestore")]
        [RequiresValidLoginTicket(true)]
        public ActionResult GetBackupsAvailableForRestore()
        {
            using (new ScopeLog())
            {
                List<RestorableBackup> backupsAvailableForRestore = _backupManager.GetBackupsAvailableForRestore();
                // Each RestorableBackup goes through its explicit conversion to
                // RestorableBackupViewModel; an empty manager result is returned as an empty list.
                return new ObjectResult(backupsAvailableForRestore.Select(x => (RestorableBackupViewModel)x).ToList());
            }
        }

        /// <summary>
        /// API to return most recent successful backup report
        /// </summary>
        /// <param name="backupId"></param>
        /// <returns></returns>
        [HttpGet("report/{backupId}")]
        [RequiresValidLoginTicket(true)]
        public ActionResult GetCompletedBackupReport(int backupId)
        {
            using (new ScopeLog())
            {
                //If most recent error is Policy based Backup will be null, this is expected and deemed a 403
                var backup = _backupManager.GetCompletedBackupReport(backupId);
                // Every null result from the manager ends in 403 with the FORBIDDEN body, not 404,
                // so callers cannot tell a missing report from a refused one.
                if (backup != null)
                {
                    return new ObjectResult((ShowBackupReportViewModel)backup);
                }
                return StatusCode(403, APIErrors.FORBIDDEN);
            }
        }

        /// <summary>
        ///  Fetches a list of completed backups for a given backup configuration.
        /// </summary>
        /// <param name="backupConfigurationId">backupConfigurationId</param>
        /// <returns></returns>
        [HttpGet("completed/{backupConfigurationId}")]
        [RequiresValidLoginTicket(true)]
        public ActionResult GetCompletedBackups(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                // Completed backups for the configuration are each cast to
                // CompletedBackupViewModel before they are returned.
                return new ObjectResult(_backupManager.GetCompletedBackups(backupConfigurationId).Select(x => (CompletedBackupViewModel)x).ToList());
            }
        }

        /// <summary>
        /// API to put backup report
        /// </summary>
        /// <param name="viewModel"></param>
        /// <returns></returns>
        [HttpPut("report")]
        [RequiresValidLoginTicket(true)]
        public ActionResult AddBackupReport(BackupReportViewModel viewModel)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // The duplicate check runs before CompleteBackup so that a repeated report
                    // does not complete the backup a second time; this path returns a bare 409,
                    // while ReportMissedBackup returns 409 with the DUPLICATE body.
                    if (_backupManager.IsDuplicateReport(viewModel))
                    {
                        return Conflict();
                    }
                    _backupManager.CompleteBackup(viewModel);
                    return NoContent();
                }
                else
                {
                    string errorMessage = string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
                    return Return400WithValidationMessages(errorMessage);
                }
            }
        }

        /// <summary>
        /// API to get missed backups
        /// </summary>
        /// <returns></returns>
        [HttpGet("missed")]
        [RequiresAuthorizedFeature(FEATURE.BACKUP_MANAGE_SETTINGS)]
        [RequiresValidLoginTicket(true)]
        public ActionResult GetMissedBackups()
        {
            using (new ScopeLog())
            {
                List<MissedBackup> missedBackups = _backupManager.GetMissedBackups();
                // Unlike the other list endpoints, the MissedBackup domain objects are returned as
                // they are, without a view model conversion.
                return new ObjectResult(missedBackups);
            }
        }

        /// <summary>
        /// API endpoint for agent to report a missed backup
        /// </summary>
        /// <param name="missedBackup"></param>
        /// <returns></returns>
        [RequiresAuthorizedFeature(FEATURE.AGENT_INSERT_MISSED_BACKUP)]
        [RequiresValidLoginTicket(true)]
        [HttpPut("missed")]
        public ActionResult ReportMissedBackup(MissedBackupViewModel missedBackup)
        {
            using (new ScopeLog())
            {
                //Validate the inner model.
                if (ModelState.IsValid)
                {
                    // A backup record in MissedBackup state is inserted first so that its new id
                    // can be placed on the report; the duplicate check runs only after this
                    // insert.
                    int backupId = _backupManager.InsertBackup(missedBackup.BackupConfigurationId, Backup.BackupState.MissedBackup);

                    var viewModel = new BackupReportViewModel();
                    viewModel.BackupConfigurationId = missedBackup.BackupConfigurationId;
                    viewModel.BackupId = backupId;
                    viewModel.CurrentState = (int)Backup.BackupState.MissedBackup;
                    // Start and end are both set to the scheduled time, so a missed backup is
                    // recorded with zero duration.
                    viewModel.StartedTime = missedBackup.ScheduledTime;
                    viewModel.EndedTime = missedBackup.ScheduledTime;
                    viewModel.AccountId = missedBackup.AccountId;

                    // This check receives the full report, including the id of the record just
                    // inserted above.
                    if (_backupManager.IsDuplicateReport(viewModel))
                    {
                        return StatusCode(409, APIErrors.DUPLICATE);
                    }

                    _backupManager.CompleteBackup(viewModel);
                    return NoContent();
                }
                else
                {
                    string errorMessage = string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
                    return Return400WithValidationMessages(errorMessage);
                }
            }
        }

        /// <summary>
        /// API for agent to tell Server that sheduled backup has started
        /// </summary>
        /// <param name="backupAction"></param>
        /// <returns></returns>
        [RequiresValidLoginTicket(true)]
        [HttpPut("startscheduled")]
        public ActionResult StartScheduled(BackupStartActionViewModel backupAction)
        {
            // result is assigned only on the success path; every other branch returns directly
            // from inside the using block.
            ActionResult result = null;

            using (new ScopeLog())
            {
                //Validate the inner model.
                if (ModelState.IsValid)
                {

                    //Need to make sure that the Backup Configuration ID used actually exists.
                    //Otherwis Insert Backup will fail with an Exception because there is no foreign key to insert into.
                    BackupConfigurationDetails backupConfiguration;
                    try
                    {
                        // The null-coalescing throw turns a null lookup into KeyNotFoundException,
                        // so a configuration that is missing and a lookup that fails both land in
                        // the catch below and give 404.
                        backupConfiguration = _backupConfigurationManager.GetBackupConfiguration(backupAction.BackupConfigurationId) ?? throw new KeyNotFoundException();
                    }
                    catch (Exception e)
                    {
                        // The exception is logged only at Debug level, and the client sees a plain
                        // 404 with no body.
                        log.Debug($"Exception in /backup/startscheduled likely due because the Backup Configuration ID {backupAction.BackupConfigurationId} does not exist or is missing data. Exception: {e}", e);
                        return NotFound();
                    }

                    // A deleted configuration is refused with 400; this endpoint does not check
                    // IsActive, whereas StartManualBackup does.
                    if (backupConfiguration.Config.IsDeleted)
                    {
                        return Return400WithValidationMessages(APIErrors.BACKUP_DELETED);
                    }

                    // The new backup id, created in Started state, is the whole response body.
                    int backupId = _backupManager.InsertBackup(backupAction.BackupConfigurationId, Backup.BackupState.Started);
                    result = new ObjectResult(backupId);
                }
                else
                {
                    // Unlike the other validating actions, this 400 is sent without the joined
                    // model error messages.
                    return Return400WithValidationMessages();

                }
                return result;
            }
        }

        /// <summary>
        /// API to Update the Backup based on Action Requested
        /// </summary>
        /// <param name="viewModel"></param>
        /// <returns></returns>
        [HttpPost("action-requested")]
        [RequiresValidLoginTicket(true)]
        public ActionResult ActionRequested([FromForm] BackupActionRequestViewModel viewModel)
        {
            using (new ScopeLog())
            {
                if (!ModelState.IsValid)
                {
                    string errorMessage = string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
                    return Return400WithValidationMessages(errorMessage);

                }

                // Enum.Parse is case-sensitive, and an unknown name throws ArgumentException,
                // which this method does not catch. A numeric string such as "7" parses even when
                // 7 is not a defined member, and that value reaches the default branch and returns
                // 400.
                switch ((BackupAction)Enum.Parse(typeof(BackupAction), viewModel.Action))
                {
                    case BackupAction.Start:
                        // viewModel.Id is read as a backup configuration id for Start but as a
                        // backup id for Stop.
                        return StartManualBackup(viewModel.Id);

                    case BackupAction.Stop:
                        return StopBackup(viewModel.Id);

                    default:
                        // if BackupAction is not equal to Start or Stop
                        return StatusCode(400, APIErrors.BAD_REQUEST);
                }
            }

        }

        /// <summary>
        /// API endpoint for agent to report it is ready to prepare for a backup
        /// </summary>
        /// <param name="backupAction"></param>
        /// <returns></returns>
        [HttpPost("queued")]
        [RequiresValidLoginTicket(true)]
        public ActionResult Queued(BackupActionViewModel backupAction)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // Queued goes through UpdateQueuedBackupState rather than the
                    // UpdateBackupState call that the preparing and inprogress endpoints use.
                    _backupManager.UpdateQueuedBackupState(backupAction.BackupId, Backup.BackupState.Queued);
                    return NoContent();
                }
                else
                {
                    string errorMessage = string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
                    return Return400WithValidationMessages(errorMessage);
                }
            }
        }

        /// <summary>
        /// API endpoint for agent to report it is ready to prepare for a backup
        /// </summary>
        /// <param name="backupAction"></param>
        /// <returns></returns>
        [HttpPost("preparing")]
        [RequiresValidLoginTicket(true)]
        public ActionResult Preparing(BackupActionViewModel backupAction)
        {
            using (new ScopeLog())
            {
                //Validate the inner model.
                if (ModelState.IsValid)
                {
                    // Marks the backup PreparingToBackup; this shares the validation and 204
                    // pattern of InProgress.
                    _backupManager.UpdateBackupState(backupAction.BackupId, Backup.BackupState.PreparingToBackup);
                    return NoContent();
                }
                else
                {
                    string errorMessage = string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
                    return Return400WithValidationMessages(errorMessage);
                }
            }
        }

        /// <summary>
        /// API to Get backup
        /// </summary>
        /// <param name="backupId">backupId</param>
        /// <returns></returns>
        [RequiresValidLoginTicket(true)]
        [HttpGet("{backupId}")]
        public ActionResult GetBackup(int backupId)
        {
            using (new ScopeLog())
            {
                var backup = _backupManager.GetBackup(backupId);
                // A missing backup gives 404 with the BACKUP_NOT_FOUND body, while a missing
                // report in GetCompletedBackupReport gives 403.
                if (backup == null)
                {
                    return StatusCode(404, APIErrors.BACKUP_NOT_FOUND);
                }
                return new ObjectResult((BackupViewModel)backup);
            }
        }

        /// <summary>
        /// Gets Activity / Logs / Reports for most recent backups for a given backup configuration id
        /// </summary>
        /// <param name="backupConfigurationId"></param>
        /// <returns></returns>
        [RequiresValidLoginTicket(true)]
        [HttpGet("activity/{backupConfigurationId}")]
        public ActionResult GetBackupActivity(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                // Activity comes from the activity manager, not from BackupManager, and each item
                // is cast to ActivityFeedViewModel.
                List<ActivityItem> activity = _activityManager.GetBackupActivity(backupConfigurationId);
                return new ObjectResult(activity.Select(x => (ActivityFeedViewModel)x).ToList());
            }
        }

        /// <summary>
        /// Private method to StartManualBackup
        /// </summary>
        /// <param name="backupConfigurationId"></param>
        /// <returns></returns>
        private ActionResult StartManualBackup(int backupConfigurationId)
        {
            ActionResult result;

            using (new ScopeLog())
            {
                // get agent key for the backup configuration id

                string agentKey = _backupManager.GetAgentKeyForBackupConfiguration(backupConfigurationId);
                // The agent is resolved from the key stored on the configuration; the checks below
                // read its AgentKey and Status.
                MachineAgent machineAgent = _agentManager.GetMachineAgent(agentKey);
                BackupConfigurationDetails backupConfiguration = _backupConfigurationManager.GetBackupConfiguration(backupConfigurationId);

                // An agent returned with a null or empty AgentKey is treated as no agent, and the
                // request ends in 403 BACKUP_NOT_STARTED_SYSTEM_NOT_AVBL.
                if (!string.IsNullOrEmpty(machineAgent.AgentKey))
                {
                    // Status is a string compared with the enum name, so only an exact "ACTIVE"
                    // text match counts as online; any other value gives 403 AGENT_OFFLINE.
                    if (machineAgent.Status == AgentStatus.ACTIVE.ToString())
                    {
                        // IsActive is checked before IsDeleted, so a configuration that is both
                        // inactive and deleted returns BACKUP_NOT_ENABLED.
                        if (!backupConfiguration.Config.IsActive)
                        {
                            return Return400WithValidationMessages(APIErrors.BACKUP_NOT_ENABLED);
                        }
                        if (backupConfiguration.Config.IsDeleted)
                        {
                            return Return400WithValidationMessages(APIErrors.BACKUP_DELETED);
                        }
                        // The StartedManual record is inserted before the agent is contacted,
                        // because StartBackup needs the new id; if the agent then refuses, the
                        // record stays and the response is an error.
                        int backupId = _backupManager.InsertBackup(backupConfigurationId, Backup.BackupState.StartedManual);
                        // A new AgentManager is built for this agent key; it is a separate object
                        // from the injected _agentManager used for the lookup above.
                        AgentManager agentManager = new AgentManager(agentKey);

                        // A true result returns the new backup id, and a false result returns 401
                        // with BACKUP_NOT_STARTED.
                        if (agentManager.StartBackup(backupId))
                        {
                            result = new ObjectResult(backupId);
                        }
                        else
                        {
                            result = StatusCode(401, APIErrors.BACKUP_NOT_STARTED);
                        }
                    }
                    else
                    {
                        result = StatusCode(403, APIErrors.AGENT_OFFLINE);
                    }
                }
                else
                {
                    result = StatusCode(403, APIErrors.BACKUP_NOT_STARTED_SYSTEM_NOT_AVBL);
                }

            }
            // result is read after the using block, so ScopeLog is disposed first; the early
            // returns above also dispose it when they leave the block.
            return result;

        }

        /// <summary>
        /// Private method to StopBackup
        /// </summary>
        /// <param name="backupId"></param>
        /// <returns></returns>
        private ActionResult StopBackup(int backupId)
        {
            ActionResult result;

            using (new ScopeLog())
            {
                BackupReportViewModel report = new BackupReportViewModel();
                // The backup is loaded so that its configuration id and StateChangeTime can be
                // copied into the stop report; an unknown id gives 404 before anything changes.
                Backup backup = _backupManager.GetBackup(backupId);
                if (backup == null)
                {
                    return NotFound();
                }
                report.BackupConfigurationId = backup.BackupConfigurationId;
                report.BackupId = backupId;
                // All byte, file and snapshot counts are zero because a stopped backup reports no
                // work done.
                report.BytesBackedUp = 0;
                report.BytesSearched = 0;
                // The state is set to Stopped, so this report is not confused with a finished
                // backup.
                report.CurrentState = (int)Backup.BackupState.Stopped;
                report.EndedTime = DateTime.UtcNow;
                // The recorded span runs from the backup's last state change to the current UTC
                // time, not from its original start.
                report.StartedTime = backup.StateChangeTime;
                report.FilesBackedUp = 0;
                report.FilesSearched = 0;
                report.SnapshotId = 0;
                // ReasonCode holds the enum member name as text, and Count is zero even though one
                // diagnostic message is attached.
                report.Errors = new BackupReportErrorsViewModel { Count = 0, ReasonCode = AgentErrorCode.Backup_Cancelled.ToString(), Diagnostics = "The user requested the backup to be cancelled." };

                // The report goes to StopBackup, not CompleteBackup, and no duplicate check runs
                // first, so a second stop request builds and sends a new report.
                _backupManager.StopBackup(report);
                result = NoContent();
            }
            return result;
        }
    }
}
