/*
 * Declares a one-argument factory that the product type implements itself, and that type must also
 * have a public parameterless constructor.
 */
namespace Factories.Unary
{
    /// <summary>
    /// Factory for constructing a new object from a single parameter.
    /// </summary>
    /// <typeparam name="T">Type to construct</typeparam>
    /// <typeparam name="A">Parameter type</typeparam>
    internal interface IFactory<T, A> where T : IFactory<T, A>, new() {
        T Construct(A param);
    }
}
