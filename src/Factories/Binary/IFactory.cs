/*
 * Declares a two-argument factory that the product type implements itself, and the new()
 * constraint lets generic code create a blank T first.
 */
namespace Factories.Binary
{
    /// <summary>
    /// Factory for constructing a new object from two parameters.
    /// </summary>
    /// <typeparam name="T">Type to construct</typeparam>
    /// <typeparam name="A">First parameter type</typeparam>
    /// <typeparam name="B">Second parameter type</typeparam>
    internal interface IFactory<T, A, B> where T : IFactory<T, A, B>, new() {
        T Construct(A param1, B param2);
    }
}
