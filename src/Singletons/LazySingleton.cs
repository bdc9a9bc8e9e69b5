/*
 * Creates one T per closed generic type on the first call to Instance and returns that same object
 * afterwards. The volatile field and the second null check under the lock stop racing first calls
 * from constructing more than one.
 */
namespace Singletons
{
    internal class LazySingleton<T> where T: class, new()
    {
        private static readonly object syncRoot;
        private static volatile T instance;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static T Instance()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        instance = new T();
                    }
                }
            }

            return instance;
        }

        static LazySingleton()
        {
            syncRoot = new object();
        }
    }
}
