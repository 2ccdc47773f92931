/*
 * Workflow action that reads a store name from its inputs and asks the shared session manager to
 * create that data store for the running session.
 */
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core.Definitions;
using Melmedex.Workflows.Core.Runtime;
using Melmedex.DataModel.Core.Definitions;
using System.Threading.Tasks;

namespace Melmedex.Application.Core
{
    public class CreateDataStoreAction : ActionInstance
    {
        public static ActionDefinition GetDefinition(string libraryName)
        {
            // Binds this class to the given library name, so the runtime can construct it with a
            // controller and state.
            ActionDefinition definition = new ActionDefinition(libraryName, "Azure", "Download", typeof(CreateDataStoreAction));

            definition.Inputs.AddProperty(new PropertyDefinition("StoreName", "Data store name.", "string", null));

            return definition;
        }

        public CreateDataStoreAction(Controller controller, ActionInstanceState instanceState) : base(controller, instanceState)
        {
        }

        protected override async Task InternalExecuteAsync()
        {
            // A non-string input value becomes null through the as cast.
            string storeName = await Inputs.GetPropertyValueAsync("StoreName") as string;

            var sessionManager = ServiceCollection.Instance.GetService<SessionManager>();
            // If Context is not a Session, the as cast passes null.
            sessionManager.CreateDataStore(Context as Session, storeName);
        }

    }
}
