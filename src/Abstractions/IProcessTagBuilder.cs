/*
 * Builds ProductKeys from a tag given as text or as raw bytes, and reports an integer process
 * name.
 */
namespace Abstractions {
    /// <summary>
    /// Builds a product key from a tag.
    /// </summary>
    internal interface IProcessTagBuilder : ProcessNames.IProcessNameProvider<int> {
        Processes.ProductKey BuildFromTag(string tag);
        Processes.ProductKey BuildFromTag(byte[] tag);
    }
}
