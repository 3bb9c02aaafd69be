/*
 * Synchronises products, travel expenses, work types, product categories and users between the
 * Dalveren3 side and the BelnoRa side, in both directions. Changed records are pulled with a
 * since-timestamp and matched on the other side first by GUID and then by code or number, then
 * added when no match exists or updated when one does. The ProductMaster setting decides whose
 * field values win on update; the non-master side still gets a missing GUID filled in through
 * UpdateMissingGuidOfProductInBelnoRa, so later runs can match by GUID. The mapping helpers turn
 * GUIDs into product numbers for other transfers, creating missing records or falling back to
 * configured default products along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElbeDor.Connector.BelnoRa.Entities;
using ElbeDor.Integrations.Configurations.BelnoRa;
using ElbeDor.Connector.Dalveren3.Dalveren3Api;
using ElbeDor.Connector.Dalveren3;
using ElbeDor.Connector.BelnoRa;
using Product = ElbeDor.Connector.BelnoRa.Entities.Product;
using DalverenProduct = ElbeDor.Connector.Dalveren3.Dalveren3Api.Product;
using ProductCategory = ElbeDor.Connector.Dalveren3.Dalveren3Api.ProductCategory;

namespace ElbeDor.Integration
{
    public partial class Dalveren3ToBelnoRa
    {
        #region Dalveren to VB Products

        #region Get

        /// <summary>
        /// Looks up a Dalveren work type using the GUID stored on a BelnoRa product. It returns
        /// null only when the lookup fails with a message starting "Expected GUID for WorkType".
        /// Any other exception is rethrown with `throw;`, which keeps the original stack trace.
        /// </summary>
        private WorkType TryGetWorkTypeFromDalveren(Product vismaProduct)
        {
            try
            {
                // The BelnoRa product's own Guid is used as the work type key. A product that has
                // no GUID yet is passed through unchanged to GetWorkTypeByGuid.
                return Dalveren.GetWorkTypeByGuid(vismaProduct.Guid);
            }
            catch (Exception ex)
            {
                // Suppress exception if it is thrown due to missing WorkType
                if (ex.Message.StartsWith("Expected GUID for WorkType"))
                {
                    return null;
                }

                // Only the one known message prefix is treated as "not found". Connection or data
                // errors still reach the caller.
                throw;
            }
        }

        #endregion

        #region Add

        /// <summary>
        /// Creates a Dalveren product from a BelnoRa product and writes the new Dalveren GUID back
        /// to BelnoRa if the BelnoRa product has none yet. A product without a number is skipped
        /// and yields null, and nothing is sent to Dalveren.
        /// </summary>
        private DalverenProduct AddNewProductToDalveren3(Product vismaItem)
        {
            if (string.IsNullOrEmpty(vismaItem.No))
            {
                return null;
            }

            // New Dalveren records start active. The mapping below does not touch IsActive, so
            // this default is what Dalveren receives.
            var dalverenItem = new DalverenProduct {IsActive = true};
            MapVismaProductToDalverenProduct(vismaItem, dalverenItem);
            LogAddingItem("product", dalverenItem.Name, TransferParty.Dalveren3, EventID.DalverenAdd_Product);
            // The GUID used in the next step comes from the object Dalveren returns, not from
            // dalverenItem, which has no GUID before the add.
            var result = Dalveren.AddNewProduct(dalverenItem);
            // Guid will not be set until this update
            UpdateMissingGuidOfProductInBelnoRa(vismaItem, result.GUID);
            return result;
        }

        /// <summary>
        /// Same flow as AddNewProductToDalveren3, but for travel expenses. The travel expense
        /// mapping carries no product category.
        /// </summary>
        private TravelExpense AddNewTravelExpenseToDalveren3(Product vismaItem)
        {
            if (string.IsNullOrEmpty(vismaItem.No))
            {
                return null;
            }

            var dalverenItem = new TravelExpense {IsActive = true};
            MapVismaProductToDalverenTravelExpense(vismaItem, dalverenItem);
            LogAddingItem("travel expense", dalverenItem.Name, TransferParty.Dalveren3, EventID.DalverenAdd_TravelExpense);

            var result = Dalveren.AddNewTravelExpense(dalverenItem);
            // Guid will not be set until this update
            UpdateMissingGuidOfProductInBelnoRa(vismaItem, result.GUID);
            return result;
        }

        #endregion

        #region Update

        /// <summary>
        /// Pushes BelnoRa data onto an existing Dalveren product. It first stamps the Dalveren GUID
        /// onto the BelnoRa product when that product has none. Dalveren fields are only
        /// overwritten when BelnoRa is the product master; otherwise the Dalveren product is
        /// returned unchanged.
        /// </summary>
        private DalverenProduct UpdateProductInDalveren3(Product vismaProduct, DalverenProduct dalverenProduct)
        {
            var updatedVismaProduct = UpdateMissingGuidOfProductInBelnoRa(vismaProduct, dalverenProduct.GUID);
            // If the GUID update returns null, the original BelnoRa object is kept so the mapping
            // below still has a source.
            if (updatedVismaProduct != null)
            {
                vismaProduct = updatedVismaProduct;
            }

            if (ProductMaster == TransferParty.BelnoRa)
            {
                MapVismaProductToDalverenProduct(vismaProduct, dalverenProduct);
                LogUpdatingItem("product", dalverenProduct.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_Product);
                return Dalveren.UpdateProduct(dalverenProduct);
            }

            // Dalveren is master or neither side is master here. Nothing is written to Dalveren,
            // although the GUID back-fill above may already have updated BelnoRa.
            return dalverenProduct;
        }

        /// <summary>
        /// Travel expense counterpart of UpdateProductInDalveren3, with the same GUID back-fill
        /// first and the same master check.
        /// </summary>
        private TravelExpense UpdateTravelExpenseInDalveren3(Product vismaProduct, TravelExpense dalverenProduct)
        {
            var updatedVismaProduct = UpdateMissingGuidOfProductInBelnoRa(vismaProduct, dalverenProduct.GUID);
            if (updatedVismaProduct != null)
            {
                vismaProduct = updatedVismaProduct;
            }

            if (ProductMaster == TransferParty.BelnoRa)
            {
                MapVismaProductToDalverenTravelExpense(vismaProduct, dalverenProduct);
                LogUpdatingItem
                (
                    "travel expense", dalverenProduct.Name, 
                    TransferParty.Dalveren3, 
                    EventID.DalverenUpdate_TravelExpense
                );

                return Dalveren.UpdateTravelExpense(dalverenProduct);
            }

            return dalverenProduct;
        }

        #endregion
        #endregion
        #region VB to Dalveren Products

        #region Get and Transfer

        /// <summary>
        /// Pulls Dalveren products changed since fromUtc and pushes each into BelnoRa. Deleted
        /// products are always excluded. Inactive ones are also excluded unless Dalveren3 is the
        /// product master. For example, with BelnoRa as master the options become NotDeleted |
        /// OnlyActive; with Dalveren3 as master they stay NotDeleted.
        /// </summary>
        private void TransferProductsToBelnoRa(DateTime fromUtc)
        {
            var options = ProductGetOptions.NotDeleted;
            if (ProductMaster != TransferParty.Dalveren3)
            {
                options |= ProductGetOptions.OnlyActive;
            }

            foreach (var dalverenProduct in Dalveren.GetProductsChangedSince(fromUtc, options))
            {
                // Each product has its own try block. An exception from one product is handed to
                // HandleException together with that product's code and name instead of leaving
                // the loop directly.
                try
                {
                    TransferProductToBelnoRa(dalverenProduct);
                }
                catch (Exception ex)
                {
                    HandleException
                        (
                            ex, 
                            string.Format
                                (
                                    "Could not transfer product (Code:'{0}' Name:'{1}') to Business", 
                                    dalverenProduct.Code,
                                    dalverenProduct.Name
                                )
                      );
                }
            }
        }

        /// <summary>
        /// Same selection rules and per-item error handling as TransferProductsToBelnoRa, applied
        /// to Dalveren travel expenses.
        /// </summary>
        private void TransferTravelExpensesToBelnoRa(DateTime fromUtc)
        {
            var options = ProductGetOptions.NotDeleted;
            if (ProductMaster != TransferParty.Dalveren3)
            {
                options |= ProductGetOptions.OnlyActive;
            }

            foreach (var dalverenProduct in Dalveren.GetTravelExpensesChangedSince(fromUtc, options))
            {
                try
                {
                    TransferTravelExpenseToBelnoRa(dalverenProduct);
                }
                catch (Exception ex)
                {
                    HandleException
                        (
                            ex,
                            string.Format
                                (
                                    "Could not transfer travel expense (Code:'{0}' Name:'{1}') to Business",
                                    dalverenProduct.Code,
                                    dalverenProduct.Name
                                )
                     );
                }
            }
        }

        /// <summary>
        /// Finds the BelnoRa counterpart of a Dalveren product by GUID first, then by product
        /// number equal to the Dalveren code. It updates the counterpart when found and adds a new
        /// product otherwise. The result is whatever the add or update returns, which can be null
        /// when the add is skipped.
        /// </summary>
        private Product TransferProductToBelnoRa(DalverenProduct dalverenProduct)
        {
            var vp = Visma.GetProductByGuid(dalverenProduct.GUID);

            if (null == vp) // didn't find record by Guid so trying to find by code
            {
                // The code lookup catches BelnoRa products that were created or linked before they
                // carried this GUID, for example a product re-created in Dalveren with a new GUID
                // but the same code.
                vp = Visma.GetProductByNo(dalverenProduct.Code);
            }

            if (null == vp) // still not found - okay let's add a new one then
            {
                vp = AddNewProductToBelnoRa(dalverenProduct);
            }
            else
            {
                // In the update path a product matched only by code keeps its existing GUID when
                // BelnoRa is master, because only a missing GUID is filled in. When Dalveren3 is
                // master, the mapping overwrites the GUID.
                vp = UpdateProductInBelnoRa(dalverenProduct, vp);
            }

            return vp;
        }

        /// <summary>
        /// Travel expense variant of TransferProductToBelnoRa. The overloads chosen for add and
        /// update take a TravelExpense, so no product category is mapped.
        /// </summary>
        private Product TransferTravelExpenseToBelnoRa(TravelExpense dalverenProduct)
        {
            var vp = Visma.GetProductByGuid(dalverenProduct.GUID);

            if (null == vp) // didn't find record by Guid so trying to find by code
            {
                vp = Visma.GetProductByNo(dalverenProduct.Code);
            }

            if (null == vp) // still not found - okay let's add a new one then
            {
                vp = AddNewProductToBelnoRa(dalverenProduct);
            }
            else
            {
                vp = UpdateProductInBelnoRa(dalverenProduct, vp);
            }

            return vp;
        }
        #endregion

        #region Add

        /// <summary>
        /// Adds a Dalveren product to BelnoRa. It returns null without adding when the code is
        /// empty, or when a BelnoRa product with that number already exists. In the second case the
        /// skip is logged as trace information.
        /// </summary>
        private Product AddNewProductToBelnoRa(DalverenProduct dalverenItem)
        {
            if (string.IsNullOrEmpty(dalverenItem.Code))
            {
                return null;
            }

            // Check that there's no such item in BelnoRa even with different Guid.
            // This is caused by deleting and re-adding the same product in Dalveren.
            if (Visma.GetProductByNo(dalverenItem.Code) != null)
            {
                LogInformation
                (
                    "Could not transfer dalveren product " 
                    + dalverenItem.Code 
                    + " to BelnoRa because a product with that ProductNo already exists." 
                    , EventID.Trace
                );

                return null;
            }

            // The new Product starts with no number set, so the mapping copies the Dalveren code
            // into No when No is empty.
            var vismaItem = new Product();
            MapDalverenProductToVismaProduct(dalverenItem, vismaItem);
            LogAddingItem("product", vismaItem.Name, TransferParty.BelnoRa, EventID.BusinessAdd_Product);
            return Visma.AddProduct(vismaItem);
        }

        /// <summary>
        /// Travel expense variant of the add. It has the same empty-code and existing-number guards
        /// and logs under the same "product" event as ordinary products.
        /// </summary>
        private Product AddNewProductToBelnoRa(TravelExpense dalverenItem)
        {
            if (string.IsNullOrEmpty(dalverenItem.Code))
            {
                return null;
            }

            // Check that there's no such item in BelnoRa even with different Guid.
            // This is caused by deleting and re-adding the same product in Dalveren.
            if (Visma.GetProductByNo(dalverenItem.Code) != null)
            {
                LogInformation
                (
                    "Could not transfer Dalveren travel expense " + dalverenItem.Code +
                    " to BelnoRa because a product with that ProductNo already exists.",

                    EventID.Trace
                );

                return null;
            }

            var vismaItem = new Product();
            MapDalverenTravelExpenseToVismaProduct(dalverenItem, vismaItem);
            LogAddingItem(                    
                "product", 
                vismaItem.Name, 
                TransferParty.BelnoRa, 
                EventID.BusinessAdd_Product);

            return Visma.AddProduct(vismaItem);
        }

        #endregion

        #region Update
        /// <summary>
        /// Applies a Dalveren product to an existing BelnoRa product. When Dalveren3 is master, all
        /// mapped fields are overwritten and saved. Otherwise only a missing GUID is filled in, and
        /// the product is returned as is when it already has one.
        /// </summary>
        private Product UpdateProductInBelnoRa(DalverenProduct dalverenItem, Product vismaItem)
        {
            if (ProductMaster == TransferParty.Dalveren3)
            {
                MapDalverenProductToVismaProduct(dalverenItem, vismaItem);
                LogUpdatingItem("product", vismaItem.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_Product);
                return Visma.UpdateProduct(vismaItem);
            }

            return UpdateMissingGuidOfProductInBelnoRa(vismaItem, dalverenItem.GUID);
        }

        /// <summary>
        /// Travel expense counterpart of the product update, with the same master rule and the same
        /// GUID-only fallback.
        /// </summary>
        private Product UpdateProductInBelnoRa(TravelExpense dalverenItem, Product vismaItem)
        {
            if (ProductMaster == TransferParty.Dalveren3)
            {
                MapDalverenTravelExpenseToVismaProduct(dalverenItem, vismaItem);
                LogUpdatingItem("product", vismaItem.Name, TransferParty.BelnoRa, EventID.BusinessUpdate_Product);
                return Visma.UpdateProduct (vismaItem);
            }

            return UpdateMissingGuidOfProductInBelnoRa(vismaItem, dalverenItem.GUID);
        }

        #endregion
        #endregion

        #region Mapping Products

        /// <summary>
        /// Stamps productGuid onto the BelnoRa product only when its Guid is null or empty, then
        /// saves it and returns what UpdateProduct returns. A product that already has a GUID is
        /// returned unchanged, without a save, even when its GUID differs from productGuid. The
        /// passed object itself is modified before the save.
        /// </summary>
        private Product UpdateMissingGuidOfProductInBelnoRa(Product product, string productGuid)
        {
            var isMissingGuid = string.IsNullOrEmpty(product.Guid);
            if (isMissingGuid)
            {
                product.Guid = productGuid;
                LogUpdatingItem

                    (
                        "guid of product", 
                        product.Name,
                        TransferParty.BelnoRa,
                        EventID.BusinessUpdate_Product_ProductGUID
                    );

                return Visma.UpdateProduct(product);
            }

            return product;
        }

        /// <summary>
        /// Copies the fields shared by Dalveren products and travel expenses onto a BelnoRa
        /// product. The BelnoRa number is only taken from the Dalveren code while it is empty, so
        /// an existing product number is kept. Guid, Name, unit, price and cost are overwritten on
        /// every call.
        /// </summary>
        private void MapDalverenProductBaseToVismaProduct(ProductBase source, Product target)
        {
            if (string.IsNullOrEmpty(target.No))
            {
                target.No = source.Code;
            }

            target.Guid = source.GUID;
            target.Name = source.Name;
            target.UnitNo = MapMeasurementUnitNameToMeasurementUnitNo(source.MeasurementUnit);
            // A null Dalveren price or cost becomes the type's default, zero, rather than leaving
            // the BelnoRa value as it was.
            target.UnitPrice = source.UnitPrice.GetValueOrDefault();
            target.UnitCost = source.UnitCost.GetValueOrDefault();
        }

        private void MapDalverenProductToVismaProduct(DalverenProduct source, Product target)
        {
            MapDalverenProductBaseToVismaProduct(source, target);

            // Category translation goes through Dalveren's category GUID to a numeric code to a
            // BelnoRa category. Any miss on that chain yields 0.
            target.ProductCategoryNo = MapProductCategoryGuidToProductCategoryNo(source.ProductCategoryGUID);
        }

        private void MapDalverenTravelExpenseToVismaProduct(TravelExpense source, Product target)
        {
            MapDalverenProductBaseToVismaProduct(source, target);
        }

        /// <summary>
        /// Reverse of the shared mapping. Unlike the other direction, the Dalveren code is always
        /// overwritten with the BelnoRa number, and the GUID is not copied.
        /// </summary>
        private void MapVismaProductToDalverenProductBase(Product source, ProductBase target)
        {
            target.Code = source.No;
            target.Name = source.Name;
            target.MeasurementUnit = MapMeasurementUnitNoToMeasurementUnitName(source.UnitNo);
            // Price and cost are assigned directly here, without the null-to-zero step used in the
            // opposite direction.
            target.UnitPrice = source.UnitPrice;
            target.UnitCost = source.UnitCost;
        }

        private void MapVismaProductToDalverenProduct(Product source, DalverenProduct target)
        {
            MapVismaProductToDalverenProductBase(source, target);

            // Translating the category number can create the category in Dalveren as a side
            // effect, through TryEnsureProductCategoryInDalveren3ByNo.
            target.ProductCategoryGUID = MapProductCategoryNoToProductCategoryGuid(source.ProductCategoryNo);
        }

        private void MapVismaProductToDalverenTravelExpense(Product source, TravelExpense target)
        {
            MapVismaProductToDalverenProductBase(source, target);
        }

        /// <summary>
        /// Returns the BelnoRa product for a Dalveren GUID, importing it from Dalveren first when
        /// BelnoRa does not know the GUID. It returns null if neither side has the GUID. The flag
        /// switches both lookups to the CachedProductProducts cache.
        /// </summary>
        private Product TryEnsureProductInBelnoRaByGuid(string guid, bool useCacheForProduct = false)
        {
            var vismaProduct = useCacheForProduct 
                ? CachedProductProducts.GetVismaObjectByGuid(guid, true) 
                : Visma.GetProductByGuid(guid);
            if (vismaProduct == null)
            {
                var dalverenProduct = useCacheForProduct 
                    ? CachedProductProducts.GetDalverenObjectByGuid(guid, true) 
                    : Dalveren.GetProductByGuid(guid);
                if(dalverenProduct != null)
                {
                    // The import goes through the full transfer, so a BelnoRa product with the
                    // same code is updated or linked rather than duplicated.
                    vismaProduct = TransferProductToBelnoRa(dalverenProduct);
                }
            }

            return vismaProduct;
        }

        /// <summary>
        /// Resolves a Dalveren product GUID to a BelnoRa product number, importing the product if
        /// needed. If that fails, it returns "" when no settings key is given; otherwise it returns
        /// the configured default product number after checking that the product exists. For
        /// example, an unknown GUID with key "K" and default "100" yields "100" if product 100
        /// exists in BelnoRa, and throws if it does not.
        /// </summary>
        private string MapProductGuidToProductNo
            (
                string guid, 
                string defaultProductNo, 
                string defaultSettingsKey, 
                bool useCacheForDefaultProduct = false, 
                bool useCacheForProduct = false
            )
        {
            var vismaProduct = TryEnsureProductInBelnoRaByGuid(guid, useCacheForProduct);
            if (vismaProduct == null)
            {
                if (string.IsNullOrEmpty(defaultSettingsKey))
                {
                    return string.Empty;
                }

                // With a key but an empty default number, GetProductNoByConfigurationValue throws
                // rather than returning "".
                return GetProductNoByConfigurationValue(defaultProductNo, defaultSettingsKey, useCacheForDefaultProduct);
            }

            return vismaProduct.No;
        }

        /// <summary>
        /// Validates a configured default product number and returns it as stored in BelnoRa. It
        /// throws Dalveren3ToBelnoRaException naming the configuration key when the value is empty
        /// or no BelnoRa product has that number.
        /// </summary>
        private string GetProductNoByConfigurationValue
        (
            string productNo, 
            string key, 
            bool useCacheForDefaultProduct = false
        )
        {
            if (string.IsNullOrEmpty(productNo))
            {
                throw new Dalveren3ToBelnoRaException(string.Format("Please, add key {0} with correct value to company specific configuration file.", key));
            }

            // CachedDefaultVBProducts is keyed by product number, matching the direct lookup by
            // number.
            var vismaProduct =
            useCacheForDefaultProduct
                    ? CachedDefaultVBProducts.GetObject(productNo)
                    : Visma.GetProductByNo(productNo);

            if (vismaProduct == null)
            {
                throw new Dalveren3ToBelnoRaException
                    (
                        string.Format("Please, set {0} with correct value to company specific configuration file. Product {1} does not exist in BelnoRa.", 
                        key, 
                        productNo)
                    );
            }

            return vismaProduct.No;
        }
        /// <summary>
        /// Compares the product's number with the configured default travel expense product. The
        /// comparison is case-sensitive. It throws instead of returning false when that setting is
        /// missing or points to a non-existent product.
        /// </summary>
        private bool IsDefaultTravelExpenseProduct(Product product, bool useCacheForDefaultProduct = false)
        {
            return
                GetProductNoByConfigurationValue
                    (
                        Configuration.BelnoRaDefaultTravelExpenseProductNo, 
                        "BelnoRaDefaultTravelExpenseProductNo",
                        useCacheForDefaultProduct
                    ) == product.No;
        }
        /// <summary>
        /// Resolves a Dalveren travel expense GUID to a BelnoRa product number. It differs from
        /// MapProductGuidToProductNo in three ways: it never creates a BelnoRa product, it returns
        /// "" without trying the default when Dalveren does not know the GUID either, and it falls
        /// back to the configured default only when the travel expense exists but no BelnoRa
        /// product carries its code.
        /// </summary>
        private string MapTravelExpenseGuidToProductNo
            (
                string guid, 
                string defaultProductNo, 
                string defaultSettingsKey, 
                bool useCacheForDefaultProduct = false, 
                bool useCacheForTravelExpenses = false
            )
        {
            var vismaProduct =
                useCacheForTravelExpenses 
                    ? CachedTravelExpenseProducts.GetVismaObjectByGuid(guid, true) 
                    : Visma.GetProductByGuid(guid);
            if (vismaProduct == null)
            {
                var dalverenProduct 
                    = useCacheForTravelExpenses
                        ? CachedTravelExpenseProducts.GetDalverenObjectByGuid(guid, true) 
                        : Dalveren.GetTravelExpenseByGuid(guid);

                if (dalverenProduct == null)
                {
                    return string.Empty;
                }

                // The code lookup is always a direct BelnoRa call, even when the cache flag is
                // set.
                vismaProduct = Visma.GetProductByNo(dalverenProduct.Code);
                if (vismaProduct == null)
                {
                    if (string.IsNullOrEmpty(defaultSettingsKey))
                    {
                        return string.Empty;
                    }

                    return GetProductNoByConfigurationValue
                        (
                            defaultProductNo, 
                            defaultSettingsKey,
                            useCacheForDefaultProduct
                        );
                }
            }

            return vismaProduct.No;
        }
        /// <summary>
        /// Same check as IsDefaultTravelExpenseProduct, against the configured hour product number.
        /// It also throws when that setting is empty or invalid.
        /// </summary>
        private bool IsDefaultWorkTypeProduct(Product product, bool useCacheForDefaultProduct = false)
        {
            return GetProductNoByConfigurationValue
                (
                    Configuration.BelnoRaHourProductNo,
                    "BelnoRaHourProductNo",
                    useCacheForDefaultProduct
                ) == product.No;
        }

        /// <summary>
        /// Maps an hour entry GUID to a BelnoRa product number through the work type of that hour.
        /// It uses the BelnoRa product whose number equals the work type code, creating that
        /// product when it is missing. When there is no work type, it has no code, or creation
        /// returns null, it falls back to "" or the configured default, as in
        /// MapProductGuidToProductNo.
        /// </summary>
        private string MapHourGuidToProductNo
        (
            string guid,
            string defaultProductNo,
            string defaultSettingsKey,
            bool useCacheForDefaultProduct = false,
            bool useCacheForHours = false
        )
        {
            var workType = Dalveren.GetWorkTypeByHourGuid(guid);
            if (workType != null && !string.IsNullOrEmpty(workType.Code))
            {
                var vismaProduct =
                    useCacheForHours ? CachedHoursAsVBProducts.GetObject(workType.Code) : Visma.GetProductByNo(workType.Code);

                if (vismaProduct != null)
                {
                    return vismaProduct.No;
                }

                // The work type code is non-empty at this point, which matters because this add
                // overload has no empty-code or duplicate-number guard of its own.
                vismaProduct = AddNewProductToBelnoRa(workType);
                if (vismaProduct != null)
                {
                    return vismaProduct.No;
                }
            }

            if (string.IsNullOrEmpty(defaultSettingsKey))
            {
                return string.Empty;
            }

            return GetProductNoByConfigurationValue(defaultProductNo, defaultSettingsKey, useCacheForDefaultProduct);
        }


        /// <summary>
        /// Creates a BelnoRa product from a Dalveren work type. Only number, GUID and name are
        /// mapped, so other product fields keep the defaults of a new Product.
        /// </summary>
        private Product AddNewProductToBelnoRa(WorkType dalverenItem)
        {
            var vismaItem = new Product();
            MapDalverenWorkTypeToVismaProduct(dalverenItem, vismaItem);
            LogAddingItem("work type product", vismaItem.Name, TransferParty.BelnoRa, EventID.BusinessAdd_Product);
            return Visma.AddProduct(vismaItem);
        }

        /// <summary>
        /// Like the product base mapping, an existing BelnoRa number is kept and only an empty one
        /// takes the work type code. GUID and name are overwritten.
        /// </summary>
        private void MapDalverenWorkTypeToVismaProduct(WorkType source, Product target)
        {
            if (string.IsNullOrEmpty(target.No))
            {
                target.No = source.Code;
            }

            target.Guid = source.GUID;
            target.Name = source.Name;
            // Ignore MeasurementUnit, IsConnectedToHour, IsNotConnectedToHour, IsNotRelevant
            // Ignore UnitPrice, UnitCost
            // Other fields cannot be matched with Dalveren fields
        }

        private void MapVismaProductToDalverenWorkType(Product source, WorkType target)
        {
            target.Code = source.No;
            target.Name = source.Name;
            // Nothing else can be matched
        }

        /// <summary>
        /// Creates an active Dalveren work type from a BelnoRa product with a number, then
        /// back-fills the new GUID into BelnoRa. Products without a number yield null and nothing
        /// is sent.
        /// </summary>
        private WorkType AddNewWorkTypeToDalveren(Product vismaItem)
        {
            if (string.IsNullOrEmpty(vismaItem.No))
            {
                return null;
            }

            var dalverenItem = new WorkType { IsActive = true };
            MapVismaProductToDalverenWorkType(vismaItem, dalverenItem);
            LogAddingItem("work type", dalverenItem.Name, TransferParty.Dalveren3, EventID.DalverenAdd_WorkType);
            var result = Dalveren.AddNewWorkType(dalverenItem);
            // Guid will not be set until this update
            UpdateMissingGuidOfProductInBelnoRa(vismaItem, result.GUID);
            return result;
        }

        /// <summary>
        /// Mirrors UpdateProductInDalveren3 for work types. It fills a missing GUID in BelnoRa
        /// first, and only overwrites code and name in Dalveren when BelnoRa is the product master.
        /// </summary>
        private WorkType UpdateWorkTypeInDalveren(Product vismaProduct, WorkType dalverenWorkType)
        {
            var updatedVismaProduct = UpdateMissingGuidOfProductInBelnoRa(vismaProduct, dalverenWorkType.GUID);
            if (updatedVismaProduct != null)
            {
                vismaProduct = updatedVismaProduct;
            }

            if (ProductMaster == TransferParty.BelnoRa)
            {
                MapVismaProductToDalverenWorkType(vismaProduct, dalverenWorkType);
                LogUpdatingItem("work type", dalverenWorkType.Name, TransferParty.Dalveren3, EventID.DalverenUpdate_WorkType);
                return Dalveren.UpdateWorkType(dalverenWorkType);
            }

            return dalverenWorkType;
        }
        #endregion

        #region Dalveren ProductCategory

        /// <summary>
        /// Reads the TransferProductCategories setting case-insensitively. "Yes" or "TRUE" enable
        /// category transfer; null, "" or any other text such as "1" disable it. The property is
        /// re-read on each access, and every category add, update and transfer entry point below
        /// checks it.
        /// </summary>
        private bool ShouldTransferProductCategories
        {
            get
            {
                string value = (Configuration.TransferProductCategories ?? "").ToLower();
                return (value == "yes" || value == "true");
            }
        }

        /// <summary>
        /// Runs both category directions with the same fromUtc, Dalveren to BelnoRa first and then
        /// BelnoRa to Dalveren.
        /// </summary>
        private void TransferProductCategories(DateTime fromUtc)
        {
            TransferProductCategoriesToBelnoRa(fromUtc);
            TransferProductCategoriesToDalveren3(fromUtc);
        }

        /// <summary>
        /// Imports changed, non-deleted Dalveren categories into BelnoRa. Categories are matched by
        /// parsing the Dalveren code as a BelnoRa category number; a category whose code is not a
        /// whole number, such as "A1", is skipped without any log. Missing categories are added
        /// only when active in Dalveren, while existing ones go through the master-dependent
        /// update.
        /// </summary>
        private void TransferProductCategoriesToBelnoRa(DateTime fromUtc)
        {
            if (!ShouldTransferProductCategories)
            {
                return;
            }

            var options = ProductCategoryGetOptions.NotDeleted;

            foreach (var dalverenProductCategory in Dalveren.GetProductCategoriesChangedSince(fromUtc, options))
            {
                long productCategoryNo;
                if (long.TryParse(dalverenProductCategory.Code, out productCategoryNo))
                {
                    // This lookup sits outside the try, so an exception from it is not routed to
                    // HandleException by this loop.
                    var vismaProductCategory = Visma.GetProductCategoryByNo(productCategoryNo);
                    try
                    {

                        if (vismaProductCategory == null)
                        {
                            if (dalverenProductCategory.IsActive)
                            {
                                vismaProductCategory = AddNewProductCategoryToBelnoRa(dalverenProductCategory);
                            }
                        }
                        else
                        {
                            UpdateProductCategoryInBelnoRa(dalverenProductCategory, vismaProductCategory);
                        }
                    }
                    catch (Exception ex)
                    {
                        HandleException
                            (
                                ex, 
                                String.Format
                                    (
                                    "Could not transfer product category (Code:'{0}' Name:'{1}') to BelnoRa",
                                    dalverenProductCategory.Code, 
                                    dalverenProductCategory.Name
                                   )
                            );
                    }
                }
            }
        }

        /// <summary>
        /// Exports changed BelnoRa categories to Dalveren, matching on the BelnoRa number rendered
        /// as text against the Dalveren code. Missing ones are added regardless of master; existing
        /// ones are only overwritten when BelnoRa is master.
        /// </summary>
        private void TransferProductCategoriesToDalveren3(DateTime fromUtc)
        {
            if (!ShouldTransferProductCategories)
            {
                return;
            }

            foreach (var vismaProductCategory in Visma.GetProductCategoriesChangedSince(fromUtc))
            {
                var dalverenProductCategory = Dalveren.GetProductCategoryByCode(vismaProductCategory.No.ToString());
                try
                {
                    if (dalverenProductCategory == null)
                    {
                        dalverenProductCategory = AddNewProductCategoryToDalveren3(vismaProductCategory);
                    }
                    else
                    {
                        UpdateProductCategoryInDalveren3(vismaProductCategory, dalverenProductCategory);
                    }
                }
                catch (Exception ex)
                {
                    HandleException
                        (
                            ex, 
                            String.Format
                                (
                                    "Could not transfer product category (Number:'{0}' Name:'{1}') to Dalveren", 
                                    vismaProductCategory.No,
                                    vismaProductCategory.Name
                                )
                       );
                }
            }
        }

        /// <summary>
        /// Creates an active Dalveren category whose code is the BelnoRa number as text. It returns
        /// null when category transfer is disabled, which also stops
        /// TryEnsureProductCategoryInDalveren3ByNo from creating categories.
        /// </summary>
        private ProductCategory AddNewProductCategoryToDalveren3(ElbeDor.Connector.BelnoRa.Entities.ProductCategory vismaItem)
        {
            if (!ShouldTransferProductCategories)
            {
                return null;
            }

            var dalverenItem = new ProductCategory { IsActive = true };
            MapVismaProductCategoryToDalveren(vismaItem, dalverenItem);
            LogAddingItem("product category", dalverenItem.Name, TransferParty.Dalveren3, EventID.DalverenAdd_ProdudctCategory);
            return Dalveren.AddNewProductCategory(dalverenItem);
        }

        /// <summary>
        /// Writes BelnoRa category code and name onto an existing Dalveren category. It only does
        /// so when category transfer is enabled and BelnoRa is the product master; otherwise it
        /// does nothing and gives no result.
        /// </summary>
        private void UpdateProductCategoryInDalveren3
            (
                ElbeDor.Connector.BelnoRa.Entities.ProductCategory vismaProductCategory,
                ProductCategory dalverenProductCategory
            )
        {
            if (ShouldTransferProductCategories && ProductMaster == TransferParty.BelnoRa)
            {
                MapVismaProductCategoryToDalveren(vismaProductCategory, dalverenProductCategory);
                LogUpdatingItem
                    (
                        "product category",
                        dalverenProductCategory.Name,
                        TransferParty.Dalveren3,
                        EventID.DalverenUpdate_ProductCategory
                    );

                Dalveren.UpdateProductCategory(dalverenProductCategory);
            }
        }
        #endregion

        #region BelnoRa ProductCategory

        /// <summary>
        /// Adds a Dalveren category to BelnoRa. It returns null when transfer is disabled or the
        /// code is empty. When the number BelnoRa returns differs from the Dalveren code, it tries
        /// to rewrite the Dalveren code to match.
        /// </summary>
        private ElbeDor.Connector.BelnoRa.Entities.ProductCategory AddNewProductCategoryToBelnoRa(ProductCategory dalverenItem)
        {
            if (!ShouldTransferProductCategories)
            {
                return null;
            }

            if (string.IsNullOrEmpty(dalverenItem.Code))
            {
                return null;
            }

            var vismaItem = new ElbeDor.Connector.BelnoRa.Entities.ProductCategory();
            MapDalverenProductCategoryToVisma(dalverenItem, vismaItem);
            LogAddingItem
                (
                    "product category",
                    vismaItem.Name,
                    TransferParty.BelnoRa,
                    EventID.BusinessAdd_ProductCategory
                );

                // The mapping sets No from the code only when Dalveren3 is master, so with BelnoRa
                // as master the category is sent with No 0. For example, if Dalveren code "12"
                // comes back as number 57, then "57" != "12" and the Dalveren category's code
                // becomes "57". That rewrite only happens when BelnoRa is master, because
                // UpdateProductCategoryInDalveren3 checks it.
                var result = Visma.AddProductCategory(vismaItem);
                if (result.No.ToString() != dalverenItem.Code)
                {
                    // ProductCategoryNo will not match unless update
                    UpdateProductCategoryInDalveren3(result, dalverenItem);
            }

            return result;
        }

        /// <summary>
        /// Overwrites an existing BelnoRa category from Dalveren, but only when category transfer
        /// is enabled and Dalveren3 is the product master.
        /// </summary>
        private void UpdateProductCategoryInBelnoRa(ProductCategory dalverenItem, ElbeDor.Connector.BelnoRa.Entities.ProductCategory vismaItem)
        {
            if (!ShouldTransferProductCategories)
            {
                return;
            }

            if (ProductMaster == TransferParty.Dalveren3)
            {
                MapDalverenProductCategoryToVisma(dalverenItem, vismaItem);
                LogUpdatingItem
                    (
                        "product category", 
                        vismaItem.Name, 
                        TransferParty.BelnoRa, 
                        EventID.BusinessUpdate_ProductCategory
                     );

                Visma.UpdateProductCategory(vismaItem);
            }
        }
        #endregion

        #region And Mapping...

        /// <summary>
        /// The category number is only taken from the Dalveren code for a category that has none
        /// yet (No 0), when Dalveren3 is master and the code parses as a long. An existing number
        /// is never renumbered. The name is copied in every case.
        /// </summary>
        private void MapDalverenProductCategoryToVisma(ProductCategory source, ElbeDor.Connector.BelnoRa.Entities.ProductCategory target)
        {
            long productCategoryNo;
            if (target.No == 0 && ProductMaster == TransferParty.Dalveren3 && long.TryParse(source.Code, out productCategoryNo))
            {
                target.No = productCategoryNo;
            }

            target.Name = source.Name;
        }

        private void MapVismaProductCategoryToDalveren(ElbeDor.Connector.BelnoRa.Entities.ProductCategory source, ProductCategory target)
        {
            target.Code = source.No.ToString();
            target.Name = source.Name;
        }

        /// <summary>
        /// Returns the Dalveren category for a BelnoRa category number, creating it in Dalveren
        /// when absent. It returns null when BelnoRa has no such category, or when creation is
        /// skipped because category transfer is disabled.
        /// </summary>
        private ProductCategory TryEnsureProductCategoryInDalveren3ByNo(long productCategoryNo)
        {
            var vismaProductCategory = Visma.GetProductCategoryByNo(productCategoryNo);
            if (vismaProductCategory == null)
            {
               return null;
            }

            var dalverenProductCategory = Dalveren.GetProductCategoryByCode(vismaProductCategory.No.ToString());
            if (dalverenProductCategory == null)
            {
                dalverenProductCategory = AddNewProductCategoryToDalveren3(vismaProductCategory);
            }

            return dalverenProductCategory;
        }

        /// <summary>
        /// Follows Dalveren GUID to category, numeric code, then BelnoRa category, and returns that
        /// category's number. Any break in the chain returns 0: an unknown GUID, a non-numeric code
        /// such as "X9", or a number that does not exist in BelnoRa. Callers therefore cannot tell
        /// "no category" from "not resolvable".
        /// </summary>
        private long MapProductCategoryGuidToProductCategoryNo(string guid)
        {
            var dalverenProductCategory = Dalveren.GetProductCategoryByGuid(guid);
            if (dalverenProductCategory == null)
            {
                return 0;
            }

            long productCategoryNo;
            if (!long.TryParse(dalverenProductCategory.Code, out productCategoryNo))
            {
                return 0;
            }


            // A code such as "42" only counts when BelnoRa actually has category 42; the parsed
            // number alone is not returned.
            var vismaProductCategory = Visma.GetProductCategoryByNo(productCategoryNo);
            if (vismaProductCategory == null)
            {
                return 0;
            }

            return vismaProductCategory.No;
        }

        /// <summary>
        /// Returns the Dalveren GUID for a BelnoRa category number, possibly creating the Dalveren
        /// category first. It returns "" when the number is unknown in BelnoRa, including 0, or
        /// when the category cannot be created.
        /// </summary>
        private string MapProductCategoryNoToProductCategoryGuid(long productCategoryNo)
        {
            var dalverenProductCategory = TryEnsureProductCategoryInDalveren3ByNo(productCategoryNo);
            if (dalverenProductCategory == null)
            {
                return string.Empty;
            }

            return dalverenProductCategory.GUID;
        }
        #endregion

        #region Dalveren Users

        /// <summary>
        /// Runs the user transfer in two steps, Dalveren users into BelnoRa first and then BelnoRa
        /// employees into Dalveren, both from the same fromUtc.
        /// </summary>
        private void TransferUsers(DateTime fromUtc)
        {
            TransferUsersToBelnoRa(fromUtc);
            TransferEmployeesToDalveren(fromUtc);
        }

        private void TransferUsersToBelnoRa(DateTime fromUtc)
        {
            var options = UserGetOptions.NotDeleted;

            // The changed users are materialised into a list so SortForTransfer can reorder them
            // before any is transferred.
            var dalverenUsers = Dalveren.GetUsersChangedSince(fromUtc, options).ToList();
            dalverenUsers = SortForTransfer(dalverenUsers);
            foreach (var dalverenUser in dalverenUsers)
            {
                try
                {
                    // Each user is transferred in its own try block, so a failure is reported
                    // through HandleException with the user's code and full name instead of
                    // escaping the loop directly.
                    TransferUserToBelnoRa(dalverenUser);
                }
                catch (Exception ex)
                {
                    HandleException
                        (
                            ex, 
                            String.Format
                                (
                                    "Could not transfer user (Code:'{0}' Name:'{1} {2}') to BelnoRa",
                                    dalverenUser.Code, 
                                    dalverenUser.FirstName,
                                    dalverenUser.LastName
                              )
                        );
                }
            }
        }

        /// <summary>
        /// Sends changed BelnoRa employees to Dalveren in the order SortForTransfer produces.
        /// Employees rejected by CanTransferEmployee are skipped without logging. Each accepted one
        /// gets its own try block, so a failure is reported with its employee number and name.
        /// </summary>
        private void TransferEmployeesToDalveren(DateTime fromUtc)
        {
            var employees = new List<Employee>(Visma.GetEmployeesChangedSince(fromUtc));
            employees = SortForTransfer(employees);
            foreach (var vismaEmployee in employees)
            {
                if (CanTransferEmployee(vismaEmployee))
                {
                    try
                    {
                        TransferEmployeeToDalveren(vismaEmployee);
                    }
                    catch (Exception ex)
                    {
                        HandleException
                            (
                                ex,
                                String.Format
                                    (
                                        "Could not update user (Code:'{0}' Name:'{1}') to Dalveren", 
                                        vismaEmployee.EmployeeNo,
                                        vismaEmployee.Name
                                    )
                          );
                    }
                }
            }
        }
        #endregion
    }
}
