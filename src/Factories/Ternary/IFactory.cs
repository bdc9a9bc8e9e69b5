/*
 * Declares a three-argument factory that the product type implements itself, and because T needs a
 * public parameterless constructor, generic code can call new T().Construct(a, b, c).
 */
namespace Factories.Ternary
{
    /// <summary>
    /// Factory for constructing a new object from three parameters.
    /// </summary>
    /// <typeparam name="T">Type to construct</typeparam>
    /// <typeparam name="A">First parameter type</typeparam>
    /// <typeparam name="B">Second parameter type</typeparam>
    /// <typeparam name="C">Third parameter type</typeparam>
    internal interface IFactory<T, A, B, C> where T : IFactory<T, A, B, C>, new() {
        T Construct(A param1, B param2, C param3);
    }
}
