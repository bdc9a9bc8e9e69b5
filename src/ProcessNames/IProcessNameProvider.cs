/*
 * Returns a process name whose type is set by T, and the derived contracts here use string and
 * int.
 */
namespace ProcessNames {
    /// <summary>
    /// Provides the name of a process.
    /// </summary>
    internal interface IProcessNameProvider<T>
    {
        T GetProcessName();
    }
}
