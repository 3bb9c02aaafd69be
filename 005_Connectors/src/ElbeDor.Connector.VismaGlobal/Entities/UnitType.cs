/*
 * Holds one unit-type row for an article, with nullable dimensions, a conversion factor, rounding
 * and purchase or sales settings. None of these numbers falls back to a default, so absent values
 * stay null.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class UnitType
    {
        public int? UnitTypeNo;
        public String ArticleNo;
        public int? WareHouseNo;
        public string Name;
        public string UnitNamePurchase;
        /// <summary>
        /// Factor is Double?, so code converting quantities must decide for itself what a null
        /// factor means rather than assume 0 or 1.
        /// </summary>
        public Double? Factor;
        public String UtilityBits;
        public DateTime? LastUpdate;
        public int? LastUpdatedBy;
        public DateTime? Created;
        public int? CreatedBy;
        public String ISOCode;
        public int? PreviousUnit;
        public Double? Height;
        public Int16? VariableQtyYesNo;
        public Double? Width;
        public Double? Length;
        public Double? Volume;
        public int? Rounding;
        public int? PriceListNo;
        public String Comment;
        public int? UnitInPurchase;
        public Int16? SplitPurchaseYesNo;
        public int? UnitInSales;
        public Int16? SplitSalesYesNo;
        public int? FactorCalcMethod;
        public Double? Weight;
        public int? UnitNo;
        public String PackingType;
        public Int16? ComparableUnitYesNo;
        public string Location;
    }
}
