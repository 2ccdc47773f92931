/*
 * Sets up a service that, when initialized, links the Controller and SessionManager services. It
 * passes the controller's version to the session manager and gives the controller a function that
 * resolves a context id to a session.
 */
using System;
using System.Collections.Generic;

using Melmedex.Tools.Common;
using Melmedex.Workflows.Core.Runtime;

namespace Melmedex.Application.Core
{
    public class WorkflowSetupServiceSettings : ServiceSettings
    {
        public WorkflowSetupServiceSettings()
        {
            // Both fields hold the same type-and-assembly name of WorkflowSetupService.
            Type = TypeExtensions.GetTypeAndAssemblyName(typeof(WorkflowSetupService));
            ServiceType = TypeExtensions.GetTypeAndAssemblyName(typeof(WorkflowSetupService));
        }
    }

    public class WorkflowSetupService : Service
    {
        public WorkflowSetupService(WorkflowSetupServiceSettings settings)
            : base(settings)
        {
        }

        public override IEnumerable<Type> GetServicesRequired()
        {
            yield return typeof(Controller);
            yield return typeof(SessionManager);
        }

        public override async System.Threading.Tasks.Task InitializeAsync()
        {
            // Base initialization runs first; then the two services listed as required are fetched
            // from the shared ServiceCollection.
            await base.InitializeAsync();

            var sessionManager = ServiceCollection.Instance.GetService<SessionManager>();
            var controller = ServiceCollection.Instance.GetService<Controller>();
            sessionManager.SetWorkflowVersion(controller.Version);
            // The lambda captures the session manager fetched above, so every later lookup by id
            // goes to that instance.
            controller.ControllerSettings.GetContextFunc = (id) =>
            {
                return sessionManager.GetSessionById(id);
            };
        }
    }
}
