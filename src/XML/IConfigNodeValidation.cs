/*
 * Minimal contract that lets configuration nodes report whether they are valid.
 */
namespace LORDALIX.XML
{
    public interface IConfigNodeValidation
    {
        bool IsValid { get; }
    }
}
