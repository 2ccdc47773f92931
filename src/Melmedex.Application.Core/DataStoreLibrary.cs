/*
 * Registers the create-data-store action's definition factory under this library's identifier and
 * description.
 */
using Melmedex.Workflows.Core.Definitions;

namespace Melmedex.Application.Core
{
    public class DataStoreLibrary : LibraryDefinition
    {
        public DataStoreLibrary() : base("com.melmedex.datastore", "Data store capabilities.")
        {
            AddDefinition(CreateDataStoreAction.GetDefinition);
        }
    }
}
