/*
 * String constants for the default permission type names, Application and Session.
 */
namespace Melmedex.Application.Core
{
    public class DefaultPermissionTypes
    {
        public const string Application = "Application";
        public const string Session = "Session";


    }
}
