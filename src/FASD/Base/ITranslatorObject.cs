/*
 * Validatable translator object contract carrying a settable name.
 */
using LORDALIX.XML;

namespace LORDALIX.FASD.Base
{
    public interface ITranslatorObject: IConfigNodeValidation
    {
        string Name { get; set; }

    }
}
