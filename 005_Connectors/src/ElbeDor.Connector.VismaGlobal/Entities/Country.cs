/*
 * Data record for one country: its number, name, two- and three-letter codes, and nullable numbers
 * linking it to a language, currency and postal rate zone.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class Country
    {
        public int? CountryNo;
        public string Name;
        public int? LanguageNo;
        public int? CurrencyNo;
        public string Alfa2Code;
        public string Alfa3Code;
        public string VehicleCode;
        public int? PostalRateZoneNo;
        public DateTime? LastUpdate;
        public string UtilityBits;
        public int? LastUpdatedBy;
        public DateTime? Created;
        public int? CreatedBy;
        public int? CountryType;
    }
}
