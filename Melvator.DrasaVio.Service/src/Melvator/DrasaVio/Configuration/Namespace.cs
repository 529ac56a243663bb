// Several message handlers import this namespace; none of them uses a type from it. A namespace
// without types exists only in the assembly that declares it, so it is declared here.
namespace Melvator.DrasaVio.Configuration
{
}
