/*
 * Parses an XML element for an editable state whose value is chosen from a database table, and
 * reports which tables that state needs. The constructor stops at once if the base constructor
 * already marked the element invalid. Otherwise it clears IsValid and sets it again only after
 * both required attributes are read, so any early return or exception leaves the object invalid.
 * GetRequiredTables adds the selection table to the base list.
 */
using System;
using System.Collections.Generic;

using LORDALIX.XML;

namespace LORDALIX.FASD.Base
{
   public class cStateEditableSelection : cStateEditableBase
   {
      public cValueAddress     SelectionRawValueDatabaseInfo { get; set; }
      public cValueAddress     SelectionDisplayValueDatabaseInfo { get; set; }
      public string            Translation { get; set;}

      public cStateEditableSelection(System.Xml.XmlElement XNode, cXmlParser Parser)
         : base(XNode, Parser)
         {
         try
         {
            if (!IsValid)
               return;
            // IsValid stays false on every early return or caught exception below; only the last
            // step of the try sets it back.
            IsValid = false;

            string  sTable         = cXmlParser.GetStringFromXmlAttribute(XNode, "SelectionTable");
            if (string.IsNullOrEmpty(sTable))
            {
               Parser.AddInvalidAttribute(XNode, null, "SelectionTable");
               return;
            }

            var     sRawValueColumn         = cXmlParser.GetStringFromXmlAttribute(XNode, "SelectionRawValueColumn");
            if (string.IsNullOrEmpty(sRawValueColumn))
            {
               Parser.AddInvalidAttribute(XNode, null, "SelectionRawValueColumn");
               return;
            }

            SelectionRawValueDatabaseInfo = new cValueAddress() { ValueTable = sTable, ValueColumn = sRawValueColumn };

            var     sDisplayValueColumn     = cXmlParser.GetStringFromXmlAttribute(XNode, "SelectionDisplayValueColumn");

            // The display column is optional; without it SelectionDisplayValueDatabaseInfo stays
            // null and GetRequiredTables skips it.
            if (!string.IsNullOrEmpty(sDisplayValueColumn))
               SelectionDisplayValueDatabaseInfo = new cValueAddress() { ValueTable = sTable, ValueColumn = sDisplayValueColumn };

            Translation = cXmlParser.GetStringFromXmlAttribute(XNode, "Translation");


            IsValid = true;
         }
         catch(Exception ex)
         {
            LORDALIX.Logging.cLogManager.LogException(ex);
         }
         finally
         {
            // Runs on every path, including the early returns and the one taken when the base
            // already marked the element invalid.
            Parser.LeaveElement(XNode.Name);
         }
      }

      public override List<string> GetRequiredTables()
      {
         var     Result = base.GetRequiredTables();
         try
         {

            if (SelectionRawValueDatabaseInfo != null)
               Result.Add(SelectionRawValueDatabaseInfo.ValueTable);

            // Both addresses use the same sTable, so when a display column is set, that table name
            // is added to the list twice.
            if (SelectionDisplayValueDatabaseInfo != null)
               Result.Add(SelectionDisplayValueDatabaseInfo.ValueTable);
        }
         catch (Exception ex)
         {
            LORDALIX.Logging.cLogManager.LogException(ex);
         }
         return Result;
      }

  }
}
