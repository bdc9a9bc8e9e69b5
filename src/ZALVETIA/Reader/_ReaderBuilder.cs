/*
 * Declares the contract for objects that produce a Reader.
 */
namespace ZALVETIA.Reader
{
    /// <summary>
    /// Builds a reader.
    /// </summary>
    public interface _ReaderBuilder
    {
        Reader Build();
    }
}
