/*
 * Exposes the v1.0/agent HTTP API through which backup agents authenticate, register and report
 * startup, shutdown and encryption state, and through which callers with a login ticket read or
 * change an agent's settings, logs, events and configuration. Most actions wrap their work in a
 * ScopeLog, check model state, and resolve a machine agent through the injected agent manager by
 * id, key or host server id. They then call that manager or build a per-request AgentManager,
 * ConfigurationManager or BackupManager for the actual work. Agent-side actions take the agent key
 * from the active login ticket, while caller-side actions take a machine agent id from the route
 * or form. Validation failures go through Return400WithValidationMessages, and missing agents map
 * to 400, 403 or 404 depending on the action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using API.Controllers;
using Microsoft.AspNetCore.Mvc;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Activity;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Managers.Kronos;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.Kronos;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.RSE;
using Dorrevio.Net.Services.Attributes;
using Dorrevio.Net.Services.Errors;
using Dorrevio.Net.Services.Routing;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.ViewModels.Agent;
using Dorrevio.Net.ViewModels.Authentication;
using Dorrevio.Net.ViewModels.Config;
using Dorrevio.Net.ViewModels.RSE;
using ObjectResult = api.Results.ObjectResult;

// ReSharper disable once CheckNamespace

namespace api.Controllers
{
    /// <summary>
    /// Every action except auth and register carries RequiresValidLoginTicket; auth is the action
    /// that hands back login ticket data, so it cannot require one.
    /// </summary>
    [Route("v1.0/agent")]
    [ApiController]
    public class AgentController : DorrevioControllerBase
    {
        /// <summary>
        /// One static logger is shared by all controller instances, since a controller is built per
        /// request.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AgentController));
        /// <summary>
        /// Injected managers: the agent manager serves most lookups and updates, the event manager
        /// is used only to record shutdown events, and the authorization manager is only handed to
        /// the ConfigurationManager and BackupManager instances built inside actions.
        /// </summary>
        private readonly IAgentManager _agentManager;
        private readonly IKronosManager _kronosManager;
        private readonly IAuthorizationManager _authorizationManager;

        public AgentController(IAgentManager agentManager, IKronosManager kronosManager, IAuthorizationManager authorizationManager)
        {
            _agentManager = agentManager;
            _kronosManager = kronosManager;
            _authorizationManager = authorizationManager;
        }
        
        /// <summary>
        /// Checks run in a fixed order and the first failure decides the status. A null ticket
        /// gives 403, a user missing from the database 401, a user in the database but not the
        /// cloud identity 401 (or 403 when errorMsg is "403"), an unauthenticated ticket 403 and a
        /// failed ownership check 401. Only after all of them pass are agent details written and
        /// the ticket returned.
        /// </summary>
        [HttpPost("auth")]
        public ActionResult AuthenticateAgent(AgentAuthViewModel agentAuthVM)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // errorMsg is set only when Authenticate throws a DorrevioException whose
                    // message contains "403"; other DorrevioExceptions leave it empty, and other
                    // exception types propagate out of the action.
                    var errorMsg = string.Empty;
                    LoginTicketData ltdData = null;
                    try
                    {
                        ltdData = AuthenticationManager.Authenticate((AgentCredentials)agentAuthVM);
                    }
                    catch (DorrevioException re)
                    {
                        if (re.Message.Contains("403"))
                        {
                            errorMsg = "403";
                        }
                    }

                    // ltdData stays null both when Authenticate threw and when it returned null,
                    // and both cases end in the same 403.
                    if (ltdData == null)
                    {
                        log.InfoFormat("E{0}: Couldn't auth agent user '{1}' (is their account closed?)", ERROR_CODE.AUTH_FAILED, agentAuthVM.Username);
                        return StatusCode(403, APIErrors.AUTHENTICATION_FAILED);
                    }

                    if (!ltdData.UserIsInDatabase)
                    {
                        log.InfoFormat("E{0}: Agent user '{1}' is not in DB sending 401 for agent shutdown", ERROR_CODE.DATABASE_USER_NOT_FOUND, agentAuthVM.Username);
                        return StatusCode(401, APIErrors.AUTHENTICATION_FAILED);
                    }

                    if (ltdData.UserIsInDatabase && !ltdData.UserIsInCloud && errorMsg == "403")
                    {
                        return StatusCode(403, APIErrors.USER_NOT_IN_IDENTITY + "-" + agentAuthVM.Username);
                    }
                    // The identity error text gets the username appended, for example
                    // USER_NOT_IN_IDENTITY + "-" + "agent01".
                    if (ltdData.UserIsInDatabase && !ltdData.UserIsInCloud)
                    {
                        return StatusCode(401, APIErrors.USER_NOT_IN_IDENTITY + "-" + agentAuthVM.Username);
                    }
                    if (!ltdData.IsAuthenticated)
                    {
                        log.InfoFormat("E{0}: Could not get cloud auth info for agent user '{1}'", ERROR_CODE.DATABASE_USER_NOT_FOUND, agentAuthVM.Username);
                        return StatusCode(403, APIErrors.AUTHENTICATION_FAILED);
                    }

                    // Loads the agent named by the ticket's agent key; the ownership check then
                    // gets the IP addresses reported in the body along with that agent, and a
                    // false result stops the request before any agent details are written.
                    var agent = _agentManager.GetMachineAgent(ltdData.AgentKey, false, false, false); 
                    if (!_agentManager.VerifyServerOwnershipByServerId(agentAuthVM.IpAddresses, agent))
                    {
                        log.Info($"Can't authenticate agent {agent.ID} (server ownership check failed)");
                        return StatusCode(401, APIErrors.SERVER_OWNERSHIP_FAILED);
                    }

                    // Machine name, architecture and OS come from X-* request headers rather than
                    // the body, the agent version from the body, and the flavor from the stored
                    // agent record.
                    var mavm = new AgentAuthHeaderViewModel
                    {
                        MachineName = Request.Headers["X-MachineName"],
                        Architecture = Request.Headers["X-Architecture"],
                        OS = Request.Headers["X-OperatingSystem"],
                        OSVersion = Request.Headers["X-OperatingSystemVersion"],
                        AgentVersion = agentAuthVM.AgentVersion,
                        AgentFlavor = agent.Flavor,
                    };
                    
                     // manually validate since we can only get the header later
                    var validationContext = new ValidationContext(mavm);
                    // With validateAllProperties set to true, ValidateObject checks every
                    // property's attributes and throws ValidationException on the first failure
                    // instead of returning a result.
                    Validator.ValidateObject(mavm, validationContext, true);
                    
                    if (!ModelState.IsValid)
                    {
                        return Return400WithValidationMessages();
                    }
                    
                    // Only agents bound to a host server are synced. A host status of "deleted" in
                    // any letter case, since it is upper-cased before comparing, sets IsDisabled
                    // on the agent object that is later passed to UpdateAgentDetails.
                    if (!string.IsNullOrEmpty(agent.HostServerId))
                    {
                        _agentManager.SyncCloudServer(agent);
                        if (agent.HostServerStatus != null && agent.HostServerStatus.ToUpperInvariant() == "DELETED")
                        {
                            agent.IsDisabled = true;
                        }            
                    }

                    // The header view model is cast to a MachineAgent, and the region from the
                    // body then overwrites its Datacenter before the details update.
                    var agentDetails = (MachineAgent) mavm;
                    agentDetails.Datacenter = agentAuthVM.Region; // mavm.Datacenter is deprecated but we're putting this here to be safe
                    _agentManager.UpdateAgentDetails(agent, agentDetails);

                    // A successful authentication returns the ticket data converted to its view
                    // model.
                    return new ObjectResult((LoginTicketDataViewModel)ltdData);
                }
                
                // Reached when the bound body fails its own validation attributes.
                return Return400WithValidationMessages();
            }
        }
        
        
        [RequiresValidLoginTicket]
        [HttpPost("startup")]
        public ActionResult Startup()
        {
            using (new ScopeLog())
            {
                // The agent key comes from the ticket, not the request, so an agent can only start
                // itself; a ticket with no agent key gets 403.
                var agentKey = LoginTicketManager.GetActiveLoginTicket().AgentKey; 
                if (!string.IsNullOrEmpty(agentKey))
                {
                    _agentManager.StartupAgent(agentKey);
                    return StatusCode(200);
                }
                return StatusCode(403, APIErrors.FORBIDDEN);
            }
        }

        [RequiresValidLoginTicket]
        [HttpPost("enable")]
        public ActionResult Enable([FromForm] EnableViewModel viewModel)
        {
            using (new ScopeLog())
            {
                if (!ModelState.IsValid)
                {
                    return Return400WithValidationMessages();
                }
                // The machine agent id and the enable flag both come from the form, and success
                // answers 204 with no body.
                _agentManager.UpdateActive(viewModel.MachineAgentId, viewModel.Enable);
                return StatusCode(204);
            }
        }

        [RequiresValidLoginTicket]
        [HttpPost("shutdown")]
        public ActionResult Shutdown()
        {
            using (new ScopeLog())
            {
                try {
                    // The agent is shut down before the shutdown event is posted, so a failure
                    // while building or posting the event still leaves the agent shut down.
                    var ltd = LoginTicketManager.GetActiveLoginTicket();
                    var machineAgent = _agentManager.GetMachineAgent(ltd.AgentKey); 
                    _agentManager.ShutdownAgent(machineAgent);
                
                    var kEvent = new KronosEvent
                    {
                        DomainUsernameId = ltd.UserDomainID,
                        EventType = KronosEventType.AGENT_SHUTDOWN,
                        MachineAgentId = machineAgent.ID,
                        WebRequestGuid = new Guid(HttpContext.Items["RequestGUID"].ToString())
                    };
                    _kronosManager.PostEvent(kEvent);
                }
                catch (Exception ex)
                {
                    log.Debug($"Exception in /agent/shutdown: {ex}", ex);
                    return StatusCode(401);
                }

                return StatusCode(200);
            }
        }
        
        [RequiresValidLoginTicket]
        [HttpGet("busy/{machineAgentId}")]
        public ActionResult Busy(int machineAgentId)
        {
            using (new ScopeLog())
            {

                // Ids of zero or below get a 400 without any activity lookup.
                if (machineAgentId > 0)
                {
                    var busy = false;
                        var am = new ActivityManager();
                        var items = am.GetSystemActivity(machineAgentId);
                    
                        // Static states
                        var BusyStates = new[]
                        {
                            "Queued", "InProgress", "Preparing", "StartRequested", "StartScheduled"
                        };
                        // An item counts as busy only when its state is one of the five listed and
                        // its parent activity is not deleted. For example, a "Queued" item with a
                        // deleted parent plus an item in any unlisted state leaves the list empty,
                        // so busy is false.
                        var itemsLeft = items.Where(item => BusyStates.Contains(item.CurrentState) && !item.IsActivityParentDeleted).ToList();
                    
                        busy = itemsLeft.Count > 0;
                    
                    // The response body is a bare boolean.
                    return new ObjectResult(busy);
                }

                return Return400WithValidationMessages();
            }
        }
        
        [RequiresValidLoginTicket]
        [HttpPost("encrypt")]
        public ActionResult EnableVolumeEncryption([FromForm] CreateVolumePasswordViewModel createVolumePasswordViewModel)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    var agent = _agentManager.GetMachineAgent(createVolumePasswordViewModel.MachineAgentId);
                    if (agent != null)
                    {
                        // Encryption can only be turned on for an agent not already encrypted.
                        // Both an encrypted agent and a missing agent answer 400 BAD_REQUEST, and
                        // success returns the task id from the agent manager.
                        if (!agent.IsEncrypted)
                        {
                            var taskID = _agentManager.EnableVolumeEncryption(agent, (CreateVolumePassword)createVolumePasswordViewModel);
                            return new ObjectResult(taskID);
                        }
                        return StatusCode(400, APIErrors.BAD_REQUEST);
                    }
                    return StatusCode(400, APIErrors.BAD_REQUEST);
                }
                return Return400WithValidationMessages();
            }
        }
        
        [RequiresValidLoginTicket]
        [HttpPost("verifyvolumepassword")]
        public ActionResult VerifyVolumePassword([FromForm] VerifyVolumePasswordViewModel viewModel)
        {
            using (new ScopeLog())
            {
                ActionResult ar = null;
                if (ModelState.IsValid)
                {
                    var agent = _agentManager.GetMachineAgent(viewModel.MachineAgentId);
                    // agentKey starts as the selected agent's own key. A non-zero BackupId
                    // replaces it with the key of the agent that made that backup, so the
                    // configuration, and with it the volume URIs, is read for the backup's agent.
                    string agentKey = agent?.AgentKey;
                    
                    if (viewModel.BackupId != 0)
                    {
                        //Backup Id is provided
                        
                        BackupManager backupManager = new BackupManager(_authorizationManager);
                        agentKey = backupManager.GetAgentKeyForBackup(viewModel.BackupId); //Get the agentKey of original agent
                    }
                    
                    ConfigurationManager configurationManager = new ConfigurationManager(_authorizationManager);
                    // The configuration is loaded only when the agent exists, so config is null
                    // exactly when the later agent branch is skipped.
                    ConfigurationFile config = agent == null ? null : configurationManager.GetConfigurationFile(agentKey);
                    
                    if (agent != null)
                    {
                        // Only an agent whose status string equals ACTIVE is asked to verify; any
                        // other status gets a 400 with AGENT_OFFLINE.
                        if (agent.Status == AgentStatus.ACTIVE.ToString())
                        {
                            // The verification goes through an AgentManager keyed by the selected
                            // agent, even when the URIs come from another agent's configuration.
                            var agentManager = new AgentManager(agent.AgentKey);
                            
                            //Replaced agent.Datacenter as StorageLocation of agent is needed for verify password URL 
                            //instead of the data center of where agent is currently running
                            var result = agentManager.VerifyVolumePassword(viewModel.EncryptedPasswordHex, config.Volumes[0].Uri, config.Volumes[0].FailoverUri);
                            ar = new ObjectResult(result);
                        }
                        else
                        {
                            ar = Return400WithValidationMessages(APIErrors.AGENT_OFFLINE);
                        }
                    }
                    else
                    {
                        ar = Return400WithValidationMessages();
                    }
                }
                else
                {
                    return Return400WithValidationMessages();
                }
                return ar;
            }
        }

        [RequiresValidLoginTicket]
        [HttpPost("encryption/volumepasswordchanged")]
        public ActionResult VolumePasswordChanged(AgentConfirmationViewModel agentConfirmationViewModel)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // The agent is found from the ticket's key, so an agent can only confirm a
                    // password change for itself; a key with no matching agent gets 403 with the
                    // BAD_REQUEST text.
                    var agentKey = LoginTicketManager.GetActiveLoginTicket().AgentKey; 
                    var agent = _agentManager.GetMachineAgent(agentKey);
                    if (agent != null)
                    {

                        _agentManager.VolumePasswordChanged(agent, (AgentConfirmation)agentConfirmationViewModel);
                        return StatusCode(200);
                    }
                    return StatusCode(403, APIErrors.BAD_REQUEST);
                }
                return Return400WithValidationMessages();
            }
        }

        [RequiresValidLoginTicket]
        [HttpPost("encryption/volumeencryptionenabled")]
        public ActionResult VolumeEncryptionEnabled(AgentConfirmationViewModel agentConfirmationViewModel)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    var agentKey = LoginTicketManager.GetActiveLoginTicket().AgentKey; 
                    var agent = _agentManager.GetMachineAgent(agentKey);

                    if (agent != null)
                    {
                        // This confirmation routes to VolumePasswordCreated, while the matching
                        // "changed" endpoint routes to VolumePasswordChanged.
                        _agentManager.VolumePasswordCreated(agent, (AgentConfirmation)agentConfirmationViewModel);
                        return StatusCode(200);
                    }
                    return StatusCode(403, APIErrors.BAD_REQUEST);
                }
                return Return400WithValidationMessages();
            }
        }

        [RequiresValidLoginTicket]
        [HttpGet("events")]
        [LogWebRequest(true)]
        public ActionResult GetAllEventsForUser([FromForm] RSERequestParametersViewModel rseRequestParametersViewModel)
        {
            using (new ScopeLog())
            {
                ActionResult ar;
                if (ModelState.IsValid)
                {
                    // Parameters bind from form data even though the verb is GET.
                    List<RSEResponseEvent> events = _agentManager.GetAllEventsForUser((RSERequestParameters)rseRequestParametersViewModel);
                    // A null result from the manager becomes an empty list, so the response is
                    // always a JSON array.
                    events = events ?? new List<RSEResponseEvent>();
                    ar = new ObjectResult(events);
                }
                else
                {
                    return Return400WithValidationMessages();
                }

                return ar;
            }
        }

        [RequiresValidLoginTicket]
        [HttpGet("events/{machineAgentID}")]
        [LogWebRequest(false)]
        public ActionResult GetAgentEvents(int machineAgentID, [FromForm] RSERequestParametersViewModel rseRequestParametersViewModel)
        {
            using (new ScopeLog())
            {
                ActionResult ar = null;
                if (ModelState.IsValid)
                {
                    var agent = _agentManager.GetMachineAgent(machineAgentID);
                    if (agent != null)
                    {
                        var allEvents = new List<RSEResponseEvent>();
                        // Events are fetched by the agent's key; copying them into a fresh list
                        // turns a null result into an empty array.
                        var events = _agentManager.GetEvents(agent.AgentKey, (RSERequestParameters)rseRequestParametersViewModel);
                        if (events != null)
                        {
                            allEvents.AddRange(events);
                        }
                        // Events are returned newest id first. OrderByDescending is lazy, so the
                        // ordering runs when the result is serialized.
                        ar = new ObjectResult(allEvents.OrderByDescending((e) => e.id));
                    }
                    else
                    {
                        ar = Return400WithValidationMessages();
                    }
                }
                else
                {
                    return Return400WithValidationMessages();
                }
                return ar;
            }
        }

        [RequiresValidLoginTicket]
        [HttpGet("configuration/{agentId}")]
        public ActionResult GetConfigurationByAgentId(int agentId)
        {
            using (new ScopeLog())
            {
                // This looks up by GetMachineAgentById, unlike the GetMachineAgent overloads used
                // elsewhere. A missing agent and an agent with an empty key both get 403, told
                // apart only by the message text.
                var agent = _agentManager.GetMachineAgentById(agentId);
                if (agent != null)
                {
                    if (!string.IsNullOrEmpty(agent.AgentKey))
                    {
                        return FetchConfiguration(agent.AgentKey);
                    }
                    return StatusCode(403, "Invalid Agent Id/Key");
                }
                return StatusCode(403, "Invalid Agent Id");
            }
        }
        
        [RequiresValidLoginTicket]
        [HttpGet("configuration")]
        public ActionResult GetConfiguration()
        {
            // Has no ScopeLog of its own; FetchConfiguration opens one. A ticket without an agent
            // key gets 403.
            var agentKey = LoginTicketManager.GetActiveLoginTicket().AgentKey;
            if (!string.IsNullOrEmpty(agentKey))
            {
                return FetchConfiguration(agentKey);
            }
            return StatusCode(403, "Invalid Agent Key");
        }

        [RequiresValidLoginTicket]
        [HttpGet("{machineAgentId}")]
        public ActionResult GetAgentDetails(int machineAgentId)
        {
            using (new ScopeLog())
            {
                // Ids of zero or below get a 400 before any lookup.
                if (machineAgentId <= 0)
                {
                    return Return400WithValidationMessages();
                }

                // Loads with all three flags true, unlike the all-false lookups elsewhere, and the
                // result is converted to the detail view model.
                var machineAgent = _agentManager.GetMachineAgent(machineAgentId, true, true, true);
                if (machineAgent != null)
                {
                    // include the devices for this agent
                    return new ObjectResult((MachineAgentDetailViewModel)machineAgent);
                }
                return StatusCode(404, APIErrors.NOT_FOUND);
            }
        }

        [RequiresValidLoginTicket]
        [HttpPost("{machineAgentId}")]
        public ActionResult UpdateAgent(int machineAgentId, UpdateAgentViewModel agent)
        {
            using (new ScopeLog())
            {
                
                if (ModelState.IsValid)
                {
                    var machineAgent = _agentManager.GetMachineAgent(machineAgentId, true, false, false);
                    if (machineAgent != null)
                    {
                        // The storage location is touched only when BackupDatacenter is given;
                        // otherwise the update only changes the service-net and failover flags.
                        if (!string.IsNullOrEmpty(agent.BackupDatacenter))
                        {
                            try
                            {
                                // Enum.Parse throws on a name that is not a StorageLocation
                                // member, and the catch below turns that, or any other exception
                                // in this block, into "Invalid Datacenter".
                                var storageLocation =
                                    (StorageLocation)Enum.Parse(typeof(StorageLocation), agent.BackupDatacenter);
                                // A move happens only when the target differs from the current
                                // location and VaultSize is exactly the string "0 KB". A different
                                // target with "12 MB" stored falls to the else branch and is
                                // refused, while the same target with "0 KB" falls there and
                                // passes untouched.
                                if (!storageLocation.Equals(machineAgent.StorageLocation) && machineAgent.VaultSize == "0 KB")
                                {

                                    // Verify that the selected storage location is one of the allowed locations.
                                    var authToken = LoginTicketManager.GetActiveLoginTicket();
                                    var csUrls = authToken.CloudFilesStorageUrls;
                                    var allowedLocation = false;
                                    // The target is allowed only when its enum name equals the
                                    // Region of one of the ticket's storage URLs; for example a
                                    // location named X is accepted when some URL has Region "X".
                                    foreach (var csUrl in csUrls)
                                    {
                                        if (storageLocation.ToString() == csUrl.Region)
                                        {
                                            allowedLocation = true;
                                            break;
                                        }
                                    }

                                    if (allowedLocation)
                                    {
                                        machineAgent.StorageLocation = storageLocation;
                                        var configurationManager = new ConfigurationManager(_authorizationManager);
                                        // The new location is set on the loaded object before the
                                        // vault is created. The agent is then reloaded without the
                                        // detail flags, so the updates below start from the stored
                                        // record.
                                        configurationManager.CreateVaultIfDoesntExist(machineAgent);

                                        // Reload since vault size changed;
                                        machineAgent = _agentManager.GetMachineAgent(machineAgentId, false, false, false);
                                    }
                                    else
                                    {
                                        return Return400WithValidationMessages("Cannot change backup data center");
                                    }
                                }
                                else
                                {
                                    if (machineAgent.VaultSize != "0 KB")
                                        return Return400WithValidationMessages("Changing backup center not allowed.");
                                }
                            }
                            catch (Exception)
                            {
                                return Return400WithValidationMessages("Invalid Datacenter");
                            }
                        }

                        // UseServiceNet is taken from the request, then forced off when the
                        // storage location name differs from Datacenter (ignoring case) or when
                        // the ticket belongs to a privileged user.
                        machineAgent.UseServiceNet = agent.UseServiceNet;

                        if (!machineAgent.StorageLocation.ToString().Equals(machineAgent.Datacenter, StringComparison.CurrentCultureIgnoreCase))
                        {
                            machineAgent.UseServiceNet = false;
                        }
                        if (LoginTicketManager.GetActiveLoginTicket().IsPrivilegedUser)
                        {
                            machineAgent.UseServiceNet = false;
                        }                        
                        
                        // The failover flag is cleared on every update through this action.
                        machineAgent.UseFailoverUri = false;
                        _agentManager.UpdateMachineAgent(machineAgent);
                        // The configuration change notice for the agent key follows the save, so
                        // it refers to the stored state.
                        RSEDataAccess.NotifyConfigurationChanged(machineAgent.AgentKey);

                        // Reloads after saving so the response shows the stored record, not the
                        // edited object.
                        var mad = _agentManager.GetMachineAgent(machineAgentId, true, false, false);
                        return new ObjectResult((MachineAgentDetailViewModel)mad);
                    }
                    return Return400WithValidationMessages();
                }
                return Return400WithValidationMessages();
            }
        }
        
        [RequiresValidLoginTicket]
        [HttpPost("delete")]
        public ActionResult DeleteAgent([FromForm] DeleteAgentViewModel vm)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // Use MachineAgentId field for deletion instead of deprecated MachineId
                    if (vm.MachineId != 0)
                    {
                        vm.MachineAgentId = vm.MachineId;
                    }
                    var machineAgent = _agentManager.GetMachineAgent(vm.MachineAgentId, false, false, false);
                    if (machineAgent != null)
                    {
                        // The agent is deleted, then shut down; an id with no agent gets 403.
                        _agentManager.DeleteAgent(machineAgent);
                        _agentManager.ShutdownAgent(machineAgent);
                        return StatusCode(204);
                    }
                    return StatusCode(403, APIErrors.FORBIDDEN);
                }
                return Return400WithValidationMessages();
            }
        }

        [HttpPost("register")]
        public ActionResult Register(RegisterAgentViewModel regAgentView)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    log.Info("registering new agent for user " + regAgentView.Username);
                    // Machine facts come from X-* headers and the rest from the body. The flavor
                    // name is resolved to an id here, and the -1 check below treats that value as
                    // an unknown flavor.
                    var mavm = new RegisteredAgentViewModel
                    {
                        MachineName = Request.Headers["X-MachineName"],
                        Architecture = Request.Headers["X-Architecture"],
                        OS = Request.Headers["X-OperatingSystem"],
                        OSVersion = Request.Headers["X-OperatingSystemVersion"], 
                        RSAPublicKey = regAgentView.RSAPublicKey, 
                        IpAddresses = regAgentView.IpAddresses, 
                        Datacenter = regAgentView.Region, 
                        FlavorId = _agentManager.GetAgentFlavor(regAgentView.Flavor),
                    };
                    // The auth token is always taken from the custom header and overwrites any
                    // value bound from the body.
                    regAgentView.AuthToken = Request.Headers[CustomCookies.AuthTokenHeader];

                    if (mavm.FlavorId == -1)
                    {
                        return Return400WithValidationMessages("Invalid Flavor");
                    }

                    // Validate input from header
                    if (!string.IsNullOrEmpty(regAgentView.AuthToken) && !string.IsNullOrEmpty(regAgentView.Password))
                    {
                        return Return400WithValidationMessages("Register with either APIKey or Authtoken, not both");
                    }
                    if (!string.IsNullOrEmpty(regAgentView.ServiceNetEnabled))
                    {
                        try
                        {
                            // Convert.ToBoolean accepts "true" or "false" in any letter case and
                            // throws FormatException for anything else, which answers 400 with the
                            // parser's message.
                            mavm.UseServiceNet = Convert.ToBoolean(regAgentView.ServiceNetEnabled);
                        }
                        catch (FormatException fe)
                        {
                            return Return400WithValidationMessages("bad UseServiceNet value (" + fe.Message + ")");
                        }
                    }
                    try
                    {
                        // Manually validate agent view since it can't do so validation automatically
                        var validationContext = new ValidationContext(mavm, null, null);
                        // Throws ValidationException on the first invalid property, and that
                        // message becomes the 400 text.
                        Validator.ValidateObject(mavm, validationContext, true);
                    }
                    catch (ValidationException ve)
                    {
                        return Return400WithValidationMessages(ve.Message);
                    }
                    var machineAgent = (MachineAgent)mavm;
                    // The router is built from the same view model it registers, and its result is
                    // returned as the action's response.
                    var registrationRouter = new RegistrationRouter(regAgentView);
                    return registrationRouter.Register(regAgentView, machineAgent);
                }
                return Return400WithValidationMessages();
            }
        }

        [RequiresValidLoginTicket]
        [HttpPut("logging")]
        public ActionResult SetLoggingLevel(AgentLoggingLevelViewModel alvm)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // The agent lookup only gates the call; the level is set from the converted
                    // view model, and then a configuration change is signaled for the agent's key.
                    // Success answers 204.
                    var machineAgent = _agentManager.GetMachineAgent(alvm.MachineAgentId);
                    if (machineAgent != null)
                    {
                        var cm = new ConfigurationManager(_authorizationManager);
                        var alm = (AgentLoggingLevel)alvm;
                        cm.SetLoggingLevel(alm);
                        RSEDataAccess.NotifyConfigurationChanged(machineAgent.AgentKey);
                    }
                    else
                    {
                        return Return400WithValidationMessages();
                    }
                }
                else {
                    return Return400WithValidationMessages();
                }
                return StatusCode(204);
            }
        }

        [RequiresValidLoginTicket]
        [HttpGet("logging/{machineAgentId}")]
        public ActionResult GetLoggingLevel(int machineAgentId)
        {
           using (new ScopeLog())
           {
                if (ModelState.IsValid)
                {
                    var agent = _agentManager.GetMachineAgent(machineAgentId);
                    if (agent != null)
                    {
                        var configurationManager = new ConfigurationManager(_authorizationManager);
                        var loggingLevel = configurationManager.GetLoggingLevel(agent.AgentKey);
                        // The level is returned as its ToString text, not as a number.
                        var level = loggingLevel.TheLoggingLevel;
                        return new ObjectResult(level.ToString());
                    }
                    return Return400WithValidationMessages();
                }
                return Return400WithValidationMessages();
            }
        }

        [RequiresValidLoginTicket]
        [HttpPost("requestlog/{machineAgentId}")]
        public ActionResult RequestLog(int machineAgentId)
        {
            using (new ScopeLog())
            {
                ActionResult ar = null;

                var agent = _agentManager.GetMachineAgent(machineAgentId);
                // A deleted agent gets 400 whatever its status. ACTIVE returns the log request id,
                // INACTIVE gets AGENT_OFFLINE, and a missing agent or any other status gets a
                // plain 400.
                if ((agent != null) && (agent.IsDeleted))
                    ar = Return400WithValidationMessages();
                else
                    if ((agent != null) && (agent.Status == AgentStatus.ACTIVE.ToString()))
                    {
                        var agentManager = new AgentManager(agent.AgentKey);
                        var requestId = agentManager.RequestLogs();
                        ar = new ObjectResult(requestId);
                    }
                    else if ((agent != null) && (agent.Status == AgentStatus.INACTIVE.ToString()))
                    {
                        ar = Return400WithValidationMessages(APIErrors.AGENT_OFFLINE);
                    }
                    else
                    {
                        ar = Return400WithValidationMessages();
                    }
                return ar;
            }
        }

        [RequiresValidLoginTicket]
        [HttpPost("logupload/{newState}")]
        public ActionResult LogUpload(string newState, LogUploadViewModel logUploadVM)
        {
            using (new ScopeLog())
            {
                // The result defaults to 204, and only an unknown state replaces it.
                ActionResult ar = StatusCode(204);

                // The agent key comes from the ticket, so the upload state is updated under the
                // calling agent; the request id comes from the body.
                var agentKey = LoginTicketManager.GetActiveLoginTicket().AgentKey;
                var agentManager = new AgentManager(agentKey);
                var requestId = logUploadVM.RequestId;

                // States are matched after lowering, so "Started" and "FINISHED" are accepted; any
                // other value answers 400 without an update.
                switch (newState.ToLower())
                {
                    case "started":
                        agentManager.UpdateLogUploadState(requestId, AgentLogUploadState.STATE_STARTED);
                        break;
                    case "finished":
                        agentManager.UpdateLogUploadState(requestId, AgentLogUploadState.STATE_FINISHED);
                        break;
                    default:
                        ar = Return400WithValidationMessages();
                        break;
                }
                return ar;
            }
        }
        
        [RequiresValidLoginTicket]
        [HttpGet]
        public ActionResult GetCurrentAgentDetails()
        {
            using (new ScopeLog())
            {
                var agentKey = LoginTicketManager.GetActiveLoginTicket().AgentKey; 
                if (!string.IsNullOrEmpty(agentKey))
                {
                    // The agent is looked up by the ticket's key and converted to the detail view
                    // model as is.
                    var machineAgent = _agentManager.GetMachineAgent(agentKey);
                    return new ObjectResult((MachineAgentDetailViewModel)machineAgent);
                }
                return StatusCode(403, APIErrors.FORBIDDEN);
            }
        }

        [RequiresValidLoginTicket]
        [HttpGet("logfiles/{machineAgentId}/")]
        public ActionResult GetLogFilesList(int machineAgentId)
        {
            using (new ScopeLog())
            {
                ActionResult ar = null;
                if (ModelState.IsValid)
                {
                    var agent = _agentManager.GetMachineAgent(machineAgentId);
                    if (agent != null)
                    {
                        var agentManager = new AgentManager(agent.AgentKey);
                        var lfs = agentManager.GetLogFilesList();
                        // Each log file from the agent's manager is converted to a
                        // LogFileViewModel and returned as a list.
                        ar = new ObjectResult(lfs.Select(x => (LogFileViewModel)x).ToList());
                    }
                    else
                    {
                        ar = Return400WithValidationMessages();
                    }
                }
                else
                {
                    return Return400WithValidationMessages();
                }

                return ar;
            }
        }

        [RequiresValidLoginTicket]
        [HttpGet("logfiles/{machineAgentId}/{requestId}")]
        public ActionResult GetLogFile(int machineAgentId, string requestId)
        {
            using (new ScopeLog())
            {
                ActionResult ar = null;
                if (ModelState.IsValid)
                {
                    var agent = _agentManager.GetMachineAgent(machineAgentId);
                    if (agent != null)
                    {
                        var agentManager = new AgentManager(agent.AgentKey);
                        // The log file for the given request id is converted to its view model.
                        var logFile = agentManager.GetLogFile(requestId);
                        ar = new ObjectResult((LogFileViewModel)logFile);
                    }
                    else
                    {
                        ar = Return400WithValidationMessages();
                    }
                }
                else
                {
                    return Return400WithValidationMessages();
                }

                return ar;
            }
        }
        
        [RequiresValidLoginTicket]
        [HttpPost("browse")]
        public ActionResult Browse([FromForm] BrowseFilesViewModel viewModel)
        {
            using (new ScopeLog())
            {
                ActionResult ar = null;
                if (ModelState.IsValid)
                {
                    var agent = _agentManager.GetMachineAgent(viewModel.EntityId);
                    if (agent != null)
                    {
                        // Any status other than INACTIVE may browse, a looser test than the
                        // ACTIVE-only checks in log and password requests.
                        if (agent.Status != AgentStatus.INACTIVE.ToString())
                        {
                            var agentManager = new AgentManager(agent.AgentKey);
                            // The pattern is URL-unescaped before browsing, for example
                            // "C%3A%5CData" becomes "C:\Data"; a null or empty pattern becomes "".
                            var pattern = string.IsNullOrEmpty(viewModel.Pattern) ? "" :
                                Uri.UnescapeDataString(viewModel.Pattern);
                            var browseJson = agentManager.BrowseFolder(pattern);

                            ar = new ObjectResult(browseJson);
                        }
                        else
                        {
                            ar = Return400WithValidationMessages(APIErrors.AGENT_OFFLINE);
                        }
                    }
                    else
                    {
                        ar = Return400WithValidationMessages();
                    }
                }
                else
                {
                    return Return400WithValidationMessages();
                }
                return ar;
            }
        }

        [RequiresValidLoginTicket]
        [HttpGet("server/{hostServerId}")]
        public ActionResult GetAgentDetailsByHostServerId(string hostServerId)
        {
            using (new ScopeLog())
            {
                if (string.IsNullOrEmpty(hostServerId))
                {
                    return Return400WithValidationMessages("Host Server Id is empty");
                }

                // An empty host server id has already been refused; an unknown id answers 404.
                var machineAgent = _agentManager.GetMachineAgentByServerId(hostServerId);
                if (machineAgent != null)
                {
                    // include the devices for this agent
                    return new ObjectResult((MachineAgentDetailViewModel)machineAgent);
                }
                return StatusCode(404, APIErrors.NOT_FOUND);
            }
        }

        [RequiresValidLoginTicket]
        [HttpPut("migratevault")]
        public ActionResult MigrateVault(MigrateMachineAgentViewModel mmavm)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // Migration is refused when either side is encrypted. A missing agent yields
                    // null through ?., which is not true, so it does not block here and is left to
                    // MigrateMachineVault.
                    if (_agentManager.GetMachineAgent(mmavm.SourceMachineAgentId)?.IsEncrypted == true ||
                        _agentManager.GetMachineAgent(mmavm.DestinationMachineAgentId)?.IsEncrypted == true)
                        return Return400WithValidationMessages(APIErrors.ENCRYPTED_AGENT);
                    
                    // A false result from the migration answers 403 "Forbidden".
                    if (_agentManager.MigrateMachineVault(mmavm.SourceMachineAgentId, mmavm.DestinationMachineAgentId))
                    {
                        return StatusCode(200);
                    }
                    return StatusCode(403, "Forbidden");
                }
                return Return400WithValidationMessages();
            }
        }
        
        [RequiresValidLoginTicket]
        [HttpPost("changeencryption")]
        public ActionResult ChangeVolumePassword([FromForm] ChangeVolumePasswordViewModel changeVolumePasswordViewModel)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    var agent = _agentManager.GetMachineAgent(changeVolumePasswordViewModel.MachineAgentId);
                    if (agent != null)
                    {
                        // Only encrypted agents can change their password, the opposite of the
                        // encrypt action; failures here answer 403 where that action answers 400.
                        if (agent.IsEncrypted)
                        {
                            var taskID = _agentManager.ChangeVolumePassword(agent, (ChangeVolumePassword)changeVolumePasswordViewModel);
                            return new ObjectResult(taskID);
                        }
                        return StatusCode(403, APIErrors.BAD_REQUEST);
                    }
                    return StatusCode(403, APIErrors.BAD_REQUEST);
                }
                return Return400WithValidationMessages();
            }
        }

        private ActionResult FetchConfiguration(string agentKey)
        {
            using (new ScopeLog())
            {
                try
                {
                    var cm = new ConfigurationManager(_authorizationManager);
                    var cf = cm.GetConfigurationFile(agentKey);
                    // The ETag is computed from the configuration file being returned and set as a
                    // response header beside the body.
                    var eTag = cm.ComputeETag(cf);
                    HttpContext.Response.Headers.Add("ETag", eTag);

                    return new ObjectResult(cf);
                }
                catch (DorrevioException re)
                {
                    // A missing database user answers 403, any other DorrevioException answers
                    // 500, and other exception types propagate.
                    if (re.ErrorCode == ERROR_CODE.DATABASE_USER_NOT_FOUND)
                    {
                        return StatusCode(403, "Forbidden");
                    }
                    return StatusCode(500);
                }
            }
        }
    }
}
