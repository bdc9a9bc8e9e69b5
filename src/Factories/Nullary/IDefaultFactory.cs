/*
 * Declares a parameterless factory that the product type implements, so generic code can call new
 * T().Construct().
 */
namespace Factories.Nullary
{
    /// <summary>
    /// Factory for constructing a new object without parameters.
    /// </summary>
    internal interface IDefaultFactory<T> where T : IDefaultFactory<T>, new()
    {
        T Construct();
    }
}
