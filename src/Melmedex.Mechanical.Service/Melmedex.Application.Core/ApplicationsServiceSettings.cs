/*
 * Settings for the applications service. The constructor sets both Type and ServiceType to
 * ApplicationsService's type-and-assembly name, and the properties hold the data store name and
 * the workflow controller endpoint and token.
 */
using Melmedex.Tools.Common;

namespace Melmedex.Application.Core
{
    public class ApplicationsServiceSettings : ServiceSettings
    {
        public ApplicationsServiceSettings()
        {
            Type = typeof(ApplicationsService).GetTypeAndAssemblyName();
            ServiceType = typeof(ApplicationsService).GetTypeAndAssemblyName();
        }

        public string ApplicationsDataStoreName { get; set; }
        public string WorkflowControllerApiEndpoint { get; set; }
        public string WorkflowApiToken { get; set; }
    }
}
