/*
 * Contract for a validatable element that states whether it is required and which tables it needs.
 */
using LORDALIX.XML;
using System.Collections.Generic;

namespace LORDALIX.FASD.Base
{
    public interface IStateContainerElement: IConfigNodeValidation
    {
        bool IsRequired { get; }

        List<string> GetRequiredTables();


    }
}
