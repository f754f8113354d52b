/*
 * Validatable config node contract that adds a read-only name and description.
 */
namespace LORDALIX.XML
{
    public interface IConfigNodeNamed: IConfigNodeValidation
    {
        string Name { get; }

        string Description { get; }

    }
}
