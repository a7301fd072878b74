/*
 * Serves the activity feed over HTTP under v1.0/activity, and both actions require a valid login
 * ticket. Each action asks IActivityManager for ActivityItem data, converts it to
 * ActivityFeedViewModel with an explicit cast and wraps it in an ObjectResult. The single-item
 * action chooses its manager lookup from the entity type in the route. Work in each action runs
 * inside a ScopeLog scope.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Dorrevio.Net.Managers.Activity;
using Dorrevio.Net.Models.Activity;
using Dorrevio.Net.Services.Attributes;
using Dorrevio.Net.Services.Errors;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels.Activity;
using API.Controllers;
using api.Results;
using ObjectResult = api.Results.ObjectResult;

namespace api.Controllers
{
    [Route("v1.0/activity")]
    [ApiController]
    public class ActivityController : DorrevioControllerBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ActivityController));

        private readonly IActivityManager _activityManager;

        public ActivityController(IActivityManager activityManager)
        {
            _activityManager = activityManager;
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet]
        public ActionResult GetActivity()
        {
            using (new ScopeLog())
            {
                List<ActivityItem> activity = _activityManager.GetActivity();

                // ToList materializes the converted list while still inside the ScopeLog scope, so
                // the conversion happens here rather than later during serialization.
                return new ObjectResult(activity.Select(x => (ActivityFeedViewModel)x).ToList());
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet("item/{entityType}/{entityId}")]
        public ActionResult GetActivityItem(string entityType, int entityId)
        {
            using (new ScopeLog())
            {
                ActionResult result = null;
                ActivityItem item = null;

                // The match ignores case, so "Backup" and "BACKUP" both reach the backup lookup;
                // an unrecognized type leaves item null.
                switch (entityType.ToLower())
                {
                    case "backup":
                        item = _activityManager.GetActivityItemForBackup(entityId);
                        break;
                    case "restore":
                        item = _activityManager.GetActivityItemForRestore(entityId);
                        break;
                    case "cleanup":
                        item = _activityManager.GetActivityItemForCleanup(entityId);
                        break;
                }

                // An unknown entity type and a null result from the manager both end in the same
                // 404.
                if (item != null)
                {
                    result = new ObjectResult((ActivityFeedViewModel)item);
                }
                else
                {
                    return StatusCode(404, APIErrors.NOT_FOUND);
                }

                return result;
            }
        }
    }
}
