// Stand-in for Melmedex.Resource.Core (and .Count), the maker's limits and credits: a billing matter
// (not served by any registry). It answers that credit is missing; only a test's own call grants
// credit or sets a limit, and no setting does.
using System.Collections.Generic;
using Melmedex.Resource.Core.Count;
using Melmedex.Tools.Common;

namespace Melmedex.Resource.Core.Count
{
    public class CountLimit
    {
        public double Value { get; set; }
    }
}

namespace Melmedex.Resource.Core
{
    public class ResourceManager : Service
    {
        readonly Dictionary<(string, string), CountLimit> _limits = new Dictionary<(string, string), CountLimit>();
        readonly HashSet<(string, string)> _credits = new HashSet<(string, string)>();

        public ResourceManager(ServiceSettings settings) : base(settings)
        {
        }

        public CountLimit GetLimit(string userId, string resource)
        {
            return _limits.TryGetValue((userId, resource), out var limit) ? limit : null;
        }

        public bool IsCreditInLimits(double used, CountLimit limit)
        {
            return used < limit.Value;
        }

        public bool IsMissingCredit(string userId, string resource)
        {
            return !_credits.Contains((userId, resource));
        }

        // For a test's own call only.
        public void SetLimit(string userId, string resource, double value)
        {
            _limits[(userId, resource)] = new CountLimit() { Value = value };
        }

        // For a test's own call only.
        public void GrantCredit(string userId, string resource)
        {
            _credits.Add((userId, resource));
        }
    }
}
