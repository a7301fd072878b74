using System;
using System.Collections.Generic;
using Dorrevio.Net.Models.Activity;

namespace Dorrevio.Net.Managers.Activity
{
    public class ActivityManager
    {
        public List<ActivityItem> GetSystemActivity(int machineAgentId)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
