// Stand-in for Melmedex.HPC.Users, the maker's user directory (not served by any registry):
// the users are those that its settings list.
using System.Collections.Generic;
using System.Linq;
using Melmedex.Tools.Common;

namespace Melmedex.HPC.Users
{
    public class UserProfile
    {
        public string Id { get; set; }
        public string Email { get; set; }
    }

    public class UserManagerSettings : ServiceSettings
    {
        public UserManagerSettings()
        {
            Type = typeof(UserManager).GetTypeAndAssemblyName();
        }

        public List<UserProfile> Users { get; set; } = new List<UserProfile>();
    }

    public class UserManager : Service
    {
        readonly UserManagerSettings _settings;

        public UserManager(UserManagerSettings settings) : base(settings)
        {
            _settings = settings;
        }

        public UserProfile GetUserProfile(string userId)
        {
            return _settings.Users.FirstOrDefault(u => u.Id == userId);
        }
    }
}
