/*
 * Provides its runtime class name as its process name, so a subclass reports its own name.
 */
namespace Processors
{
    using ProcessNames;

    internal class NameProcessor : IProcessNameProvider<string>
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetProcessName()
        {
            return GetType().Name;
        }
    }
}
