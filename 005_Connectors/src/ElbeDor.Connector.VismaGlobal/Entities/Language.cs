/*
 * Holds one language row: a number, a name, a code and audit fields, with nullable numbers and
 * dates.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class Language
    {
        public int? LanguageNo;
        public string Name;
        public String UtilityBits;
        public DateTime? LastUpdate;
        public int? LastUpdatedBy;
        public DateTime? Created;
        public int? CreatedBy;
        public string LanguageCode;
    }
}
