/*
 * Builds and runs the web host. It registers controllers and managers, configures logging, points
 * the static Database at its connection string and creates the schema, then loads the Gallerel
 * data file. Each request then passes through middleware that tags it with a GUID and makes the
 * ticket named by its auth header the active one before any controller runs.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Managers.Activity;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Managers.Kronos;
using Dorrevio.Net.Utility;

namespace api
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddControllers().AddJsonOptions(options =>
            {
                // A null naming policy keeps JSON property names exactly as declared instead of
                // converting them to camelCase.
                options.JsonSerializerOptions.PropertyNamingPolicy = null;
                // Enums are written and read as their names, not their numbers.
                options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
            });
            // Invalid models are no longer rejected automatically, so they reach the action, where
            // Return400WithValidationMessages can report them.
            builder.Services.Configure<ApiBehaviorOptions>(options => options.SuppressModelStateInvalidFilter = true);
            // Scoped lifetime gives each request its own manager instances.
            builder.Services.AddScoped<IActivityManager, ActivityManager>();
            builder.Services.AddScoped<IAuthorizationManager, AuthorizationManager>();
            builder.Services.AddScoped<IAgentManager, AgentManager>();
            builder.Services.AddScoped<IKronosManager, KronosManager>();
            builder.Services.AddScoped<IBackupConfigurationManager, BackupConfigurationManager>();

            var app = builder.Build();
            var repository = LogManager.GetRepository(typeof(Program).Assembly);
            if (!repository.Configured)
            {
                BasicConfigurator.Configure(repository);
            }
            ((Hierarchy)repository).Root.Level = repository.LevelMap[app.Configuration["Dorrevio:LogLevel"] ?? "INFO"];

            // The connection string must be set before CreateSchema, because every Database call
            // opens a connection with it.
            Database.ConnectionString = app.Configuration.GetConnectionString("Dorrevio");
            Database.CreateSchema();
            DorrevioUtil.WhereAmI = app.Configuration["Dorrevio:Datacenter"];
            // Path.Combine throws on a null argument, so Gallerel:DataFile must be configured.
            GallerelData.Load(Path.Combine(app.Environment.ContentRootPath, app.Configuration["Gallerel:DataFile"]));

            app.Use(async (context, next) =>
            {
                context.Items["RequestGUID"] = Guid.NewGuid();
                // The ticket sits in an AsyncLocal, so it flows into the rest of this request
                // only. A missing header gives a null token and no active ticket.
                LoginTicketManager.SetActiveLoginTicket(context.Request.Headers[CustomCookies.AuthTokenHeader]);
                await next();
            });
            app.MapControllers();
            app.Run();
        }
    }
}
