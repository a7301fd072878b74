/*
 * Registers a new machine agent. Credentials come from the view model given to the constructor,
 * and IP addresses come from the one passed to Register. The steps run in order: validate the
 * identity token, create the user row, generate a new agent key, pick a storage region, match a
 * host server by IP, insert the agent, and create its vault. The insert comes first so the ID is
 * set before CreateVaultIfDoesntExist saves VaultUri through UpdateMachineAgent.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Agents;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Models;
using Dorrevio.Net.ViewModels.Agent;
using ObjectResult = api.Results.ObjectResult;

namespace Dorrevio.Net.Services.Routing
{
    public class RegistrationRouter
    {
        private readonly RegisterAgentViewModel _registration;

        public RegistrationRouter(RegisterAgentViewModel registration)
        {
            _registration = registration;
        }

        public ActionResult Register(RegisterAgentViewModel registration, MachineAgent machineAgent)
        {
            // A non-empty token is used as given. Otherwise the username and password are
            // exchanged for one.
            string token = string.IsNullOrEmpty(_registration.AuthToken) ? GallerelIdentity.Authenticate(_registration.Username, _registration.Password) : _registration.AuthToken;
            var user = GallerelIdentity.ValidateToken(token);
            if (user == null)
            {
                // A 401 before anything is stored.
                return new UnauthorizedResult();
            }

            machineAgent.UserId = UserDataAccess.GetOrInsertUser(user.Username, user.Account);
            machineAgent.Username = user.Username;
            // A new key on every registration, so registering the same machine again yields a new
            // key and a new agent row.
            machineAgent.AgentKey = Guid.NewGuid().ToString();
            machineAgent.Status = AgentStatus.INACTIVE.ToString();

            // The vault goes to the agent's own region where the user has storage there, else to the user's first region.
            var regions = GallerelIdentity.GetStorageUrls(user).Select(u => u.Region).ToList();
            // Example: Datacenter "lon" with regions ["DFW", "LON"] picks "LON". regions[0] throws
            // when the user has no storage regions. Enum.Parse throws for a region that is not a
            // StorageLocation name.
            machineAgent.StorageLocation = Enum.Parse<StorageLocation>(regions.FirstOrDefault(r => r.Equals(machineAgent.Datacenter, StringComparison.OrdinalIgnoreCase)) ?? regions[0]);

            var addresses = AgentManager.SplitAddresses(registration.IpAddresses);
            // Takes the first server sharing any address with the agent. With no match,
            // HostServerId and HostServerStatus stay null.
            var server = CloudServersApi.GetServers(user.Account).FirstOrDefault(s => s.IpAddresses.Intersect(addresses).Any());
            machineAgent.HostServerId = server?.Id;
            machineAgent.HostServerStatus = server?.Status;

            machineAgent.ID = AgentDataAccess.InsertMachineAgent(machineAgent);
            // CreateVaultIfDoesntExist does not read the authorization manager, so a fresh one is
            // enough here.
            new ConfigurationManager(new AuthorizationManager()).CreateVaultIfDoesntExist(machineAgent);
            return new ObjectResult(new { machineAgent.AgentKey, MachineAgentId = machineAgent.ID });
        }
    }
}
