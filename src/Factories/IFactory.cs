/*
 * Defines a four-argument factory that the product type implements itself, and the constraint
 * requires that type to have a public parameterless constructor.
 */
namespace Factories
{
    /// <summary>
    /// Factory for constructing a new object from four parameters.
    /// </summary>
    /// <typeparam name="T">Type to generate</typeparam>
    /// <typeparam name="A">First param options</typeparam>
    /// <typeparam name="B">Second param options</typeparam>
    /// <typeparam name="C">Third param options</typeparam>
    /// <typeparam name="D">Fourth param options</typeparam>
    internal interface IFactory<T, A, B, C, D> where T : IFactory<T, A, B, C, D>, new() {
        /// <summary>
        /// Generic code can call new T().Construct(...), because the constraint guarantees that T
        /// has a parameterless constructor.
        /// </summary>
        T Construct(A param1, B param2, C param3, D param4);
    }
}
