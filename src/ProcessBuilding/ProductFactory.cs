/*
 * Builds a ProductKey from a string, and the inherited provider supplies a string process name.
 */
namespace ProcessBuilding
{
    /// <summary>
    /// Builds a product key from a string.
    /// </summary>
    internal interface ProductFactory : ProcessNames.IProcessNameProvider<string> {
        Processes.ProductKey Build(string value);
    }
}
