// ReassignKeyDialog imports these namespaces, named after the data store projects; they hold no
// types (the stores' own namespaces are Melvator.DrasaVio.DataStore.ActiveDirectory and
// Melvator.DrasaVio.DataStore.WindowsRegistry).
namespace Melvator.DrasaVio.ActiveDirectoryDataStore
{
}

namespace Melvator.DrasaVio.RegistryDataStore
{
}
