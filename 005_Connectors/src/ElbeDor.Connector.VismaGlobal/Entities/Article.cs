/*
 * Data record for one article, holding identifiers, group and supplier numbers, stock quantities,
 * prices and flags as public fields. Nearly every scalar is nullable, so null can mark a value
 * that was not supplied, as distinct from zero. The only collection, UnitTypes, starts as an empty
 * list, and the two nested classes each pair a number with a name.
 */
using System;
using System.Collections.Generic;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class Article
    {
        public double? Volume;
        public string ArticleNo;
        public string Name;
        public string AltArtNo;
        public int? MainGroupNo;
        public double? UnitOnOrder;
        public double? UnitOnReminder;
        public double? UnitOnPurchase;
        public double? UnitInStock;
        public int? AltSupplierNo;
        public int? ArtTypeNo;
        /// <summary>
        /// Flag fields ending in YesNo are stored as nullable short rather than bool, so code must
        /// compare numeric values and also handle null.
        /// </summary>
        public short? AutoPricePeriodOrderYesNo;
        public double? CalcFactor;
        public string CatalogRef;
        public int? ComplaintPeriod;
        public int? CostingMethods;
        public double? CountedUnit;
        public short? CountedYesNo;
        public DateTime? Created;
        public int? CreatedBy;
        public short? CustomerRestrictionsYesNo;
        public int? DepNo;
        public int? DiscountGrpArtNo;
        public string EANNo;
        public int? EmployeeNo;
        public int? EnvironmentDutyProfileNo;
        public int? EUFiguresNo;
        public int? ExtraCostUnitIIINo;
        public int? ExtraCostUnitIINo;
        public int? ExtraCostUnitINo;
        public int? ExtraCostUnitIVNo;
        public int? ExtraIntermediateGroupNo1;
        public int? ExtraIntermediateGroupNo2;
        public int? ExtraIntermediateGroupNo3;
        public int? ExtraMainGroupNo1;
        public int? ExtraMainGroupNo2;
        public int? ExtraMainGroupNo3;
        public int? ExtraSubGroupNo1;
        public int? ExtraSubGroupNo2;
        public int? ExtraSubGroupNo3;
        public double? FullCost;
        public int? GenPurchaseProfileNo;
        public double? GrossPrice;
        public int? GuaranteePeriod;
        public short? InActiveYesNo;
        public int? IntermediateGroupNo;
        public DateTime? LastMovementDate;
        public DateTime? LastUpdate;
        public int? LastUpdatedBy;
        public double? LoanPrice;
        /// <summary>
        /// Unlike ComplaintPeriod and GuaranteePeriod, which are int?, this period is a string, so
        /// any arithmetic on it needs parsing first.
        /// </summary>
        public string LoanPricePeriodInDays;
        public string Location;
        public short? MainStructureArtYesNo;
        public int? MainSupplierNo;
        public double? MarketingSupport;
        public double? MaxStock;
        public string MergeToArticleNo;
        public double? MinStock;
        public short? MiscArticleYesNo;
        public short? NotBreakageYesNo;
        public int? NumberOfDeliveryDays;
        public int? NumberOfFreightDays;
        public int? NumberOfPackages;
        public double? OfferPrice;
        public int? OutputTaxClassNo;
        public double? PackingWeight;
        public string PLUNo;
        public int? PostingTemplateNo;
        /// <summary>
        /// The five price slots are separate fields, so code that walks all prices must name each
        /// one; none is derived from another here.
        /// </summary>
        public double? Price1;
        public double? Price2;
        public double? Price3;
        public double? Price4;
        public double? Price5;
        public int? PriceCalcMethodsNo;
        public int? PriceCalculationNo;
        public int? PriceMarkUpGroup;
        public int? ProductNo;
        public int? ProjectNo;
        public double? PurchasePacking;
        public double? PurchasePrice;
        public double? QuantityPerUnitPurchase;
        public double? QuantityPerUnitSale;
        public string QuantityPerUnitTextPurchase;
        public string QuantityPerUnitTextSale;
        public DateTime? RegistrationDate;
        public int? SalaryDeductionTypeNo;
        public int? SerialNoProfileNo;
        public int? SpecialDutyProfileNo;
        public DateTime? StartDateOfferPrice;
        public int? StockProfileNo;
        public DateTime? StopDateOfferPrice;
        public int? StorageTypeNo;
        public int? SubGroupNo;
        public double? SuggestedRetailPrice;
        public string SupplArtName;
        public string SupplArtNo;
        public double? SuppliersSuggestedRetailPrice;
        public double? SupplPrice;
        public int? TypeOfGuaranteeNo;
        public double? UnitOnLoan;
        public int? UnitTypeNo;
        public string UtilityBits;
        public DateTime? ValidFrom;
        public DateTime? ValidTo;
        public int? WareHouseNo;
        public double? Weight;
        public short? ShowOnWebYesNo;
        public string Name2;
        public string StdUnitCode;
        public short? WebshopArticleYesNo;
        public double? WebshopLastAvailableInStock;
        public int? PaymentTypeNo;
        public int? CountryOfOriginNo;
        public short? NonStockItemYesNo;
        public string PicturePath;
        public string MemoFilePath;
        public string POSArticleInfo;
        public string DalverenGUID;
        public double? Vat;
        public string UnitToSet;
        /// <summary>
        /// Initialised to an empty list when the Article is created, so reading Count or adding
        /// entries needs no null check unless the field is later set to null.
        /// </summary>
        public List<UnitType> UnitTypes = new List<UnitType>();

        /// <summary>
        /// Links a unit type number and name to a unit number; an Article can hold any number of
        /// these, including duplicates, because the list does no checks.
        /// </summary>
        public class UnitType
        {
            public int? UnitTypeNo;
            public string Name;
            public int? UnitNo;

            /// <summary>
            /// The unitNo parameter is a plain int, so a UnitType built here always has a non-null
            /// UnitNo, while unitTypeNo may still be null.
            /// </summary>
            public UnitType(int? unitTypeNo, string name, int unitNo)
            {
                UnitTypeNo = unitTypeNo;
                Name = name;
                UnitNo = unitNo;
            }
        }

        /// <summary>
        /// Pairs a unit number with a name; one constructor leaves both fields null and the other
        /// sets both.
        /// </summary>
        public class Unit
        {
            public int? UnitNo;
            public string Name;

            /// <summary>
            /// The empty constructor lets an instance be created first and then filled field by
            /// field, for example with an object initializer.
            /// </summary>
            public Unit()
            {
                
            }

            public Unit(int? unitNo, string name)
            {
                UnitNo = unitNo;
                Name = name;
            }
        }
    }
}
