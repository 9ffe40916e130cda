// Stand-in for Hopoo Games' HG utility library (the library can't be had here). The mod only imports
// its namespaces; these are the types that make them exist.
namespace HG
{
    public static class ArrayUtils { }
}

namespace HG.Coroutines
{
    public class ParallelCoroutine { }
}
