/*
 * Looks up and writes article unit-type records through a GlobalComponent opened as component 280
 * on the connected server. Each public lookup fills a fresh UnitType with only its search keys,
 * opens a component, calls EstablishData and then BindData, and passes both to GetUnitType.
 * GetUnitType tries up to three filters in turn and, on the first hit, hands the same object to
 * ReadUnitType. UpdateVismaUnitType goes the other way and writes each entity property into the
 * current record by numeric object ID. Every lookup disposes its component before returning, so no
 * lookup state outlives the call.
 */
using RG_SRVLib.Interop;
using System;
using System.Collections.Generic;
using ElbeDor.Connector.VismaGlobal.Entities;
using ElbeDor.Integrations.Configurations.VismaGlobal;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient, IDisposable
    {
        public static readonly DateTime LastTransferTimeDefault = new DateTime(1900, 1, 1);

        private class SearchCache
        {
            /// <summary>
            /// Keyed by int with a nullable rate, so a key can be stored with a null rate, which
            /// differs from a key that is absent.
            /// </summary>
            public readonly IDictionary<int, double?> VatRates = new Dictionary<int, double?>();
        }

        /// <summary>
        /// Writes all fields unconditionally, in a fixed order, into whichever record the component
        /// currently holds; the caller must position or create that record first.
        /// </summary>
        private void UpdateVismaUnitType(GlobalComponent globalComponent, UnitType entity, bool updateAll)
        {
            // The numbers are the component's column object IDs; 4149, 4152 and 7089 are the same
            // IDs GetUnitType filters on for article number, name and ISO code.
            globalComponent.UpdateStr(4149, entity.ArticleNo);
            // GetValueOrDefault turns a null int or double into 0, so an unset property writes 0
            // rather than keeping the stored value; for example, a null WareHouseNo writes 0.
            globalComponent.UpdateInt(5505, entity.WareHouseNo.GetValueOrDefault());
            globalComponent.UpdateStr(4152, entity.Name);
            globalComponent.UpdateStr(5519, entity.UnitNamePurchase);
            globalComponent.UpdateDouble(4151, entity.Factor.GetValueOrDefault());
            globalComponent.UpdateStr(7089, entity.ISOCode);
            globalComponent.UpdateInt(7489, entity.PreviousUnit.GetValueOrDefault());
            globalComponent.UpdateDouble(7491, entity.Height.GetValueOrDefault());
            globalComponent.UpdateInt(7492, entity.VariableQtyYesNo.GetValueOrDefault());
            globalComponent.UpdateDouble(7493, entity.Width.GetValueOrDefault());
            globalComponent.UpdateDouble(7494, entity.Length.GetValueOrDefault());
            globalComponent.UpdateDouble(7495, entity.Volume.GetValueOrDefault());
            globalComponent.UpdateInt(7496, entity.Rounding.GetValueOrDefault());
            globalComponent.UpdateInt(7497, entity.PriceListNo.GetValueOrDefault());
            globalComponent.UpdateStr(7498, entity.Comment);
            globalComponent.UpdateInt(7500, entity.UnitInPurchase.GetValueOrDefault());
            globalComponent.UpdateInt(7501, entity.SplitPurchaseYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(7502, entity.UnitInSales.GetValueOrDefault());
            globalComponent.UpdateInt(7504, entity.SplitSalesYesNo.GetValueOrDefault());
            globalComponent.UpdateInt(7505, entity.FactorCalcMethod.GetValueOrDefault());
            globalComponent.UpdateDouble(7526, entity.Weight.GetValueOrDefault());
            globalComponent.UpdateInt(7527, entity.UnitNo.GetValueOrDefault());
            globalComponent.UpdateStr(7528, entity.PackingType);
            globalComponent.UpdateInt(7802, entity.ComparableUnitYesNo.GetValueOrDefault());
            globalComponent.UpdateStr(9013, entity.Location);
        }

        /// <summary>
        /// Tries three keys in a fixed order: unit type number, then article number with ISO code,
        /// then article number with name. A key is skipped when its fields are null or empty, and a
        /// filter that matches nothing falls through to the next key. Returns true on the first
        /// match, and throws for a null unitType.
        /// </summary>
        private bool GetUnitType(GlobalComponent globalComponent, UnitType unitType, bool forEdit)
        {
            if (unitType == null) throw new ArgumentNullException("UnitType");

            string filter;
            if (unitType.UnitTypeNo != null)
            {
                // The number is inserted unquoted, and the column name comes from
                // GetTableObjectName(4150); UnitTypeNo 12 gives a filter of the form " <column> =
                // 12".
                filter = $" {globalComponent.GetTableObjectName(4150)} = {unitType.UnitTypeNo}";
                globalComponent.SetFilterRequeryStr(filter);
                // The filter is applied by SetFilterRequeryStr just before; FetchFirst loads the
                // first matching record, and false sends control on to the next key.
                if (globalComponent.FetchFirst(false))
                {
                    // With forEdit set, the record is only positioned for a later update, and the
                    // caller's object is left as passed in.
                    if (!forEdit)
                        ReadUnitType(globalComponent, unitType);
                    return true;
                }
            }

            if (!string.IsNullOrEmpty(unitType.ArticleNo) && !string.IsNullOrEmpty(unitType.ISOCode))
            {
                // Single quotes are doubled so that a value containing an apostrophe stays inside
                // the quoted literal; A'B becomes 'A''B'.
                filter =
                    $" {globalComponent.GetTableObjectName(4149)} = '{unitType.ArticleNo.Replace("'", "''")}' and {globalComponent.GetTableObjectName(7089)} = '{unitType.ISOCode.Replace("'", "''")}' ";
                globalComponent.SetFilterRequeryStr(filter);
                if (globalComponent.FetchFirst(false))
                {
                    if (!forEdit)
                        ReadUnitType(globalComponent, unitType);
                    return true;
                }
            }

            if (!string.IsNullOrEmpty(unitType.ArticleNo) && !string.IsNullOrEmpty(unitType.Name))
            {
                filter =
                    $" {globalComponent.GetTableObjectName(4149)} = '{unitType.ArticleNo.Replace("'", "''")}' and {globalComponent.GetTableObjectName(4152)} = '{unitType.Name.Replace("'", "''")}' ";
                globalComponent.SetFilterRequeryStr(filter);
                if (globalComponent.FetchFirst(false))
                {
                    if (!forEdit)
                        ReadUnitType(globalComponent, unitType);
                    return true;
                }
            }
            // Reached when no key was usable or no filter matched; the last filter tried remains
            // set on the component.
            return false;
        }

        /// <summary>
        /// Only UnitTypeNo is set, so the two article-based filters are skipped; returns null when
        /// no record has that number.
        /// </summary>
        public UnitType GetUnitTypeByUnitTypeNo(int unitTypeNo)
        {
            var newUnitType = new UnitType();
            newUnitType.UnitTypeNo = unitTypeNo;
            using (var globalComponent = new GlobalComponent(Server, 280))
            {
                // Both calls come before any filter is set, and each of the three lookups repeats
                // them in this order.
                globalComponent.EstablishData();
                globalComponent.BindData();
                if (GetUnitType(globalComponent, newUnitType, false))
                    return newUnitType;
            }
            return null;
        }

        public UnitType GetUnitTypeByUnitTypeCode(string articleNo, string unitTypeCode)
        {
            var newUnitType = new UnitType();
            newUnitType.ArticleNo = articleNo;
            newUnitType.ISOCode = unitTypeCode;
            using (var globalComponent = new GlobalComponent(Server, 280))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                if (GetUnitType(globalComponent, newUnitType, false))
                    return newUnitType;
            }
            return null;
        }

        /// <summary>
        /// unitName is put into both Name and ISOCode, so the ISO-code filter is tried first and
        /// the name filter is the fallback.
        /// </summary>
        public UnitType GetUnitTypeByUnitName(string articleNo, string unitName)
        {
            var newUnitType = new UnitType();
            newUnitType.ArticleNo = articleNo;
            newUnitType.Name = unitName;
            newUnitType.ISOCode = unitName;
            using (var globalComponent = new GlobalComponent(Server, 280))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();
                if (GetUnitType(globalComponent, newUnitType, false))
                    return newUnitType;
            }
            return null;
        }
    }
}
