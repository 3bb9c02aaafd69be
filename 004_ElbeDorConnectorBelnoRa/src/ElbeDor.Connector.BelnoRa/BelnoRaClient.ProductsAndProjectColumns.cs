/*
 * Reads and writes products, their price rows, product categories, and the column numbers of a
 * project table chosen in configuration. Adding or updating a product writes the product row
 * first, then writes or upserts its price row, then re-reads the product through GetProductByNo.
 * Reads send the product projection and a child price projection, reached through join 410, in one
 * dispatched request. Both the price join and the price update key pass through
 * AddProductPriceFilters, so they select the same price row. The project properties resolve table
 * and column numbers from configuration on every access, by parsing names against the OrgUnit
 * column enums.
 */
using System;
using System.Collections.Generic;
using Visma.BusinessModel;
using C = Visma.BusinessModel.C;
using Visma.BusinessServices.Generic;
using Visma.BusinessServices.Wrapper;
using ElbeDor.Connector.BelnoRa.Entities;

namespace ElbeDor.Connector.BelnoRa
{
    public partial class BelnoRaClient
    {
    #region Product-related methods

        /// <summary>
        /// Fixed column numbers in the Products table. NewProductFrom reads them, SetRowData writes
        /// them, and ProductNoColumn is the only key used to locate a row for update.
        /// </summary>
        const long ProductNoColumn = 2578;
        const long ProductNameColumn = 2579;
        const long ProductUnitColumn = 2584;
        const long ProductChangedDateColumn = 2603;
        const long ProductChangedTimeColumn = 2604;

        /// <summary>
        /// Join number from a product row to its ProductPrices rows. JoinProductPrice,
        /// ProjectChildren and GetChildResultSet all use it, so the join, the child projection and
        /// the child result set line up.
        /// </summary>
        const int ProductPricesJoin = 410;

        /// <summary>
        /// Fixed column numbers in the ProductPrices table. ProductPriceProductNoColumn links a
        /// price row to its product by the product's No.
        /// </summary>
        const long ProductPriceProductNoColumn = 2635;
        const long ProductPricePriceColumn = 2650;
        const long ProductPriceCostPriceColumn = 2657;
        const long ProductPriceChangedDateColumn = 2666;
        const long ProductPriceChangedTimeColumn = 2667;

        /// <summary>
        /// Adds new Product.
        /// </summary>
        /// <param name="product">Product to add.</param>
        /// <returns>Added Product.</returns>
        public Product AddProduct(Product product)
        {
            // Checked before any write, so a null argument changes nothing in the database.
            if (product == null) throw new ArgumentNullException(nameof(product));

            // AddEntity takes the row writer, the projection builder and the mapper as delegates.
            // Because product is a Product, the Product overload of SetRowData is the one bound.
            // Only the No of the result is used afterwards.
            var added = AddEntity(ProductTable,
                                  product,
                                  SetRowData,
                                  AddProductResultColumns,
                                  NewProductFrom);

            // add price
            var price = new ProductPrice() {
                No = product.No,
                UnitPrice = product.UnitPrice,
                UnitCost = product.UnitCost,
            };

            // The price row is built from the caller's UnitPrice and UnitCost, not from the added
            // result, and what this call returns is discarded. Any change the logic makes to the
            // price is picked up only by the final re-read.
            AddEntity(Visma.BusinessModel.T.ProductPrices,
                      price,
                      SetRowData,
                      AddProductPriceResultColumns,
                      NewProductPriceFrom);

            // re-read the product to include any changes made by the logic
            return GetProductByNo(added.No);
        }

        /// <summary>
        /// Updates Product.
        /// </summary>
        /// <param name="product">Product to update.</param>
        /// <returns>Updated Product.</returns>
        public Product UpdateProduct(Product product)
        {
            // Checked before any write, so a null argument leaves both the product and the price
            // row untouched.
            if (product == null) throw new ArgumentNullException(nameof(product));

            // The returned product is discarded, because the method ends by re-reading it through
            // GetProductByNo.
            UpdateEntity(ProductTable,
                         product,
                         SetPrimaryKeyDataForUpdate,
                         SetRowData,
                         AddProductResultColumns,
                         NewProductFrom);

            // Price data to write, keyed by the product's No. SetPrimaryKeyDataForUpdate locates
            // the matching price row by this No plus the fixed price filters.
            var price = new ProductPrice()
            {
                No = product.No,
                UnitPrice = product.UnitPrice,
                UnitCost = product.UnitCost,
            };

            // A null result from UpdateEntity is taken to mean that no price row matched the key
            // built by SetPrimaryKeyDataForUpdate.
            var updated = UpdateEntity(Visma.BusinessModel.T.ProductPrices,
                                       price,
                                       SetPrimaryKeyDataForUpdate,
                                       SetRowData,
                                       AddProductPriceResultColumns,
                                       NewProductPriceFrom);

            // Makes the price write an upsert. For example, if a product has no price row whose
            // filter columns are all zero, its first update creates one.
            if (updated == null)
            {
                // no row to update so we create one
                AddEntity(Visma.BusinessModel.T.ProductPrices,
                          price,
                          SetRowData,
                          AddProductPriceResultColumns,
                          NewProductPriceFrom);
            }

            // Re-reads with product.No rather than any returned value, so the result reflects the
            // stored product and price rows together.
            return GetProductByNo(product.No);
        }

        /// <summary>
        /// Gets products created/changed after the time specified and before this Dalveren's start.
        /// Note: Does not return Products which are marked as "Do Not Transfer".
        /// </summary>
        /// <param name="fromUtc">UTC.</param>
        ICollection<Product> GetProductsChangedSinceInternal(DateTime fromUtc)
        {
            // The connection is disposed when the using block ends, so GetChangesSince must return
            // a finished collection inside the block.
            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(ProductTable)
                                          .SelectRows();
                // Compares only the date column, against the local date of fromUtc cast to int, so
                // every row changed at any time on that local day passes. fromUtc itself is passed
                // on to GetChangesSince together with this selection.
                selection.IntegerColumnValue(ProductChangedDateColumn,
                                             ComparisonOperator.GreaterThanOrEqual,
                                             (int)BelnoRaUtil.ToLocalDateLong(fromUtc));

                // Passing false drops rows flagged as "do not transfer". AddProductFilters starts
                // with And(), so it must follow the date condition above.
                AddProductFilters(selection, false);

                return GetChangesSince(connection,
                                       selection,
                                       fromUtc,
                                       AddProductResultColumns,
                                       NewProductFrom);
            }
        }

        /// <summary>
        /// Add Product-related filters to Selection representing Rows from Products Table.
        /// </summary>
        /// <param name="selectionBuilder">Selection representing Rows from Products Table.</param>
        /// <param name="includeDoNotTransfers">Value indicating whether to include products with DoNotTransfer flag set or not.</param>
        void AddProductFilters(SelectionBuilder selectionBuilder, bool includeDoNotTransfers)
        {
            // With includeDoNotTransfers true, or with no flag column configured, no condition is
            // added.
            if (!includeDoNotTransfers)
            {
                // Read into a local, so the property is evaluated once in this method.
                var doNotTransferColumn = ProductDoNotTransferColumnNumber;
                if (doNotTransferColumn.HasValue)
                {
                    selectionBuilder.And();
                    // Keeps rows whose flag column differs from ProductDoNotTransferValue. For
                    // example, if the value is 1, rows holding 1 are excluded and rows holding 0
                    // stay.
                    selectionBuilder.IntegerColumnValue(doNotTransferColumn.Value, ComparisonOperator.NotEqual, ProductDoNotTransferValue);
                }
            }
        }

        /// <summary>
        /// Gets Product using criterion from Selection representing Rows from Products Table.
        /// </summary>
        /// <param name="connection">Connection to work with.</param>
        /// <param name="productSelection">Selection representing Rows from Products Table.</param>
        /// <returns>Product.</returns>
        Product GetProductInternal(BelnoRaConnection connection, RowSelection productSelection)
        {
            // The caller's selection decides which product is read. The price row joined to it
            // here becomes part of the same request.
            var productRow = productSelection.Row;
            var priceRow = JoinProductPrice(productRow);

            var productProjection = productRow.ProjectColumns();
            AddProductResultColumnsInternal(productProjection);
            // LastOperationNo is read right after each projection is added, so the two numbers
            // identify the product and price result rows in the shared response. Moving these
            // reads would mismatch the results.
            int productOperationNo = connection.Request.LastOperationNo;

            // Adds price and cost as a child projection, nested under the product projection
            // through join 410.
            AddProductPriceResultColumns(priceRow, productProjection);
            int priceOperationNo = connection.Request.LastOperationNo;

            Product product = null;
            // A single Dispatch sends the product projection and the price child projection
            // together.
            var response = connection.Dispatch();
            var productResultRows = FindProjectionResultRows(response, productOperationNo);

            // A product is built only when exactly one row comes back. With zero rows or several,
            // the method returns null.
            if (productResultRows.Count == 1)
            {
                product = NewProductFrom(productResultRows[0]);

                var priceResultRows = FindProjectionResultRows(response, priceOperationNo);

                // When there is not exactly one price result row, UnitPrice and UnitCost stay as
                // NewProductFrom left them.
                if (priceResultRows.Count == 1)
                    ReadProductPriceFrom(priceResultRows[0], product);
            }

            return product;
        }

        /// <summary>
        /// Add ProductPrice-related joins to Row representing Row from Products Table to obtain Rows from ProductPrices Table.
        /// </summary>
        /// <param name="productRow">Row representing Row from Products Table.</param>
        /// <returns>Row representing Row from ProductPrices Table.</returns>
        Row JoinProductPrice(Row productRow)
        {
            // SelectRow on the joined table narrows to a single price row, which the filters below
            // then constrain.
            var priceRowSelection = productRow.JoinTable(ProductPricesJoin)
                                              .SelectRow();

            // Applies the same conditions used by the price update key, so reads and updates work
            // on the same price row.
            AddProductPriceFilters(priceRowSelection);

            return priceRowSelection.Row;
        }

        /// <summary>
        /// Sets primary key data for Product being updated.
        /// </summary>
        /// <param name="rowSelection">Selection representing Row from Products Table.</param>
        /// <param name="product">Product.</param>
        void SetPrimaryKeyDataForUpdate(RowSelection rowSelection, Product product)
        {
            // Matches only on the product No. SetRowData leaves No unwritten on update, so the key
            // column is never changed.
            rowSelection.StringColumnValue(ProductNoColumn, ComparisonOperator.Equal, product.No);
        }

        /// <summary> 
        /// Adds result columns to Selection representing Rows from Products Table.
        /// </summary>
        /// <param name="productRow">Selection representing Row from Products Table.</param>
        void AddProductResultColumns(RowSet productRow)
        {
            // Used as the projection delegate by AddEntity, UpdateEntity and GetChangesSince for
            // product rows.
            var projection = productRow.ProjectColumns();
            AddProductResultColumnsInternal(projection);
        }

        /// <summary>
        /// Adds Product-related result columns to Projection representing Table with projected columns.
        /// </summary>
        /// <param name="projection">Projection representing Table with projected columns.</param>
        void AddProductResultColumnsInternal(Projection projection)
        {
            // Each column that NewProductFrom reads has to be projected here. The optional
            // category and do-not-transfer columns are added only when they are configured.
            projection.AddColumn(ProductNoColumn);
            projection.AddColumn(ProductGuidColumnNumber);
            projection.AddColumn(ProductNameColumn);
            projection.AddColumn(ProductUnitColumn);

            // Read into a local so the property is evaluated once. A null means no category field
            // is configured, and the column is then skipped.
            var productsProductCategoryColumnNumber = ProductsProductCategoryColumnNumber;
            if (productsProductCategoryColumnNumber != null)
            {
                projection.AddColumn(productsProductCategoryColumnNumber.Value);
            }

            projection.AddColumn(ProductChangedDateColumn);
            projection.AddColumn(ProductChangedTimeColumn);

            if (ProductDoNotTransferColumnNumber != null)
                projection.AddColumn(ProductDoNotTransferColumnNumber.Value);
        }

        /// <summary>
        /// Adds ProductPrice-related result columns to Projection representing Table with projected columns.
        /// </summary>
        /// <param name="priceRow">Row representing Row from ProductPrices Table.</param>
        /// <param name="productProjection">Projection representing Table with projected columns.</param>
        void AddProductPriceResultColumns(RowSet priceRow, Projection productProjection)
        {
            // Creates the child projection under join 410. ReadProductPriceFrom reads the same
            // child set back through GetChildResultSet(ProductPricesJoin).
            var priceProjection = productProjection.ProjectChildren(ProductPricesJoin);

            priceProjection.AddColumn(ProductPricePriceColumn);
            // Only price and cost are projected here. The product No and changed columns are added
            // only by the single-argument overload used for stand-alone price rows.
            priceProjection.AddColumn(ProductPriceCostPriceColumn);
        }

        /// <summary>
        /// Creates Product from ResultRow representing Row from Products Table.
        /// </summary>
        /// <param name="resultRow">ResultRow representing Row from Products Table.</param>
        /// <returns>Product.</returns>
        Product NewProductFrom(ResultRow resultRow)
        {
            // Fills only the product columns. Price and cost are filled later by
            // ReadProductPriceFrom when a price row is present.
            var product = new Product()
            {
                No = resultRow.GetStringValue(ProductNoColumn),
                Guid = resultRow.GetStringValue(ProductGuidColumnNumber),
                Name = resultRow.GetStringValue(ProductNameColumn),
                UnitNo = resultRow.GetIntegerValue(ProductUnitColumn)
            };

            // Only the category read is wrapped. A failure reading the configured field, for
            // example one that is not an integer field, is rethrown as BelnoRaConnectorException
            // with the original as the inner exception.
            try
            {
                var productsProductCategoryColumnNumber = ProductsProductCategoryColumnNumber;
                if (productsProductCategoryColumnNumber != null)
                {
                    product.ProductCategoryNo =
                        resultRow.GetIntegerValue(productsProductCategoryColumnNumber.Value);
                }
            }
            catch (Exception e)
            {
                throw new BelnoRaConnectorException(
                    $"Configuration seem to be incorrect. BelnoRaApiProductsProductCategoryFieldName should define a field of type integer (consider using one of the ProductCategoryNo fields). See inner exception for more information.",
                    e);
            }

            // Combines the separate changed-date and changed-time columns into a single UTC value.
            product.ChangedDateTime = resultRow.GetDateTimeUtc(ProductChangedDateColumn,
                                                               ProductChangedTimeColumn);

            // are we interested in this product?
            var doNotTransferColumn = ProductDoNotTransferColumnNumber;

            // Defaults to true, so when no flag column is configured every product is marked for
            // sync.
            product.SyncToDalveren = true;

            // Example: with ProductDoNotTransferValue 1, a row holding 1 gives false and a row
            // holding 0 gives true.
            if (doNotTransferColumn != null)
                product.SyncToDalveren = resultRow.GetIntegerValue(doNotTransferColumn.Value) != ProductDoNotTransferValue;

            return product;

        }

        /// <summary>
        /// Fills Product from ResultRow representing Row from ProductPrices Table.
        /// </summary>
        /// <param name="resultRow">ResultRow representing Row from ProductPrices Table.</param>
        /// <param name="product">Product.</param>
        void ReadProductPriceFrom(ResultRow resultRow, Product product)
        {
            // Takes the first child price row when there is at least one. Any further rows are
            // ignored, and with none the product is left unchanged.
            if (resultRow.GetChildResultSet(ProductPricesJoin).ResultRows.Count > 0)
            {
                var priceRow = resultRow.GetChildResultSet(ProductPricesJoin).ResultRows[0];

                product.UnitPrice = priceRow.GetDecimalValue(ProductPricePriceColumn);
                product.UnitCost = priceRow.GetDecimalValue(ProductPriceCostPriceColumn);
            }
        }

        /// <summary>
        /// Sets data for Row representing a Product based on the Product data.
        /// </summary>
        /// <param name="row">Row representing a Product.</param>
        /// <param name="product">Product.</param>
        /// <param name="adding">Indicates whether to add the data or update existing ones.</param>
        void SetRowData(Row row, Product product, bool adding)
        {
            // No is written only when adding. On update the row is found through
            // SetPrimaryKeyDataForUpdate, and its No stays as stored.
            if (adding)
                row.SetStringValue(ProductNoColumn, product.No);

            // Guid, Name and UnitNo are written on every add and every update, so the caller's
            // values replace the stored ones.
            row.SetStringValue(ProductGuidColumnNumber, product.Guid);
            row.SetStringValue(ProductNameColumn, product.Name);
            row.SetIntegerValue(ProductUnitColumn, product.UnitNo);

            // The category is written only when a category field is configured. Otherwise the
            // column is left as it is.
            var productsProductCategoryColumnNumber = ProductsProductCategoryColumnNumber;
            if (productsProductCategoryColumnNumber != null)
            {
                row.SetIntegerValue(
                    productsProductCategoryColumnNumber.Value,
                    product.ProductCategoryNo);
            }
        }

        /// <summary>
        /// Sets data for Row representing a ProductPrice based on the data provided.
        /// </summary>
        /// <param name="row">Row representing a ProductPrice.</param>
        /// <param name="productPrice">ProductPrice.</param>
        /// <param name="adding">Indicates whether to add the data or update existing ones.</param>
        void SetRowData(Row row, ProductPrice productPrice, bool adding)
        {
            // The product No is written only when adding. On update it is part of the key used to
            // locate the row.
            if (adding)
                row.SetStringValue(ProductPriceProductNoColumn, productPrice.No);

            // Price and cost are written on both add and update.
            row.SetDecimalValue(ProductPricePriceColumn, productPrice.UnitPrice);
            row.SetDecimalValue(ProductPriceCostPriceColumn, productPrice.UnitCost);
        }

        /// <summary>
        /// Adds result columns to Selection representing Rows from ProductPrices Table.
        /// </summary>
        /// <param name="rowSet">Selection representing Rows from ProductPrices Table.</param>
        void AddProductPriceResultColumns(RowSet rowSet)
        {
            // Projection for stand-alone price rows, used by AddEntity and UpdateEntity.
            // NewProductPriceFrom reads all five of these columns, including the product No and
            // the changed stamp.
            var productPriceProjection = rowSet.ProjectColumns();

            productPriceProjection.AddColumn(ProductPriceProductNoColumn);
            productPriceProjection.AddColumn(ProductPricePriceColumn);
            productPriceProjection.AddColumn(ProductPriceCostPriceColumn);
            productPriceProjection.AddColumn(ProductPriceChangedDateColumn);
            productPriceProjection.AddColumn(ProductPriceChangedTimeColumn);
        }

        /// <summary>
        /// Creates ProductPrice from ResultRow representing Row from ProductPrices Table.
        /// </summary>
        /// <param name="resultRow">ResultRow representing Row from ProductPrices Table.</param>
        /// <returns>ProductPrice.</returns>
        ProductPrice NewProductPriceFrom(ResultRow resultRow)
        {
            // Maps the price row's product No, price, cost and changed date and time into a
            // ProductPrice.
            return new ProductPrice()
            {
                No = resultRow.GetStringValue(ProductPriceProductNoColumn),
                UnitPrice = resultRow.GetDecimalValue(ProductPricePriceColumn),
                UnitCost = resultRow.GetDecimalValue(ProductPriceCostPriceColumn),
                ChangedDateTime = resultRow.GetDateTimeUtc(ProductPriceChangedDateColumn,
                                                           ProductPriceChangedTimeColumn)
            };
        }

        /// <summary>
        /// Sets primary key data for ProductPrice being updated.
        /// </summary>
        /// <param name="rowSelection">Selection representing Row from ProductPrices Table.</param>
        /// <param name="productPrice">ProductPrice.</param>
        void SetPrimaryKeyDataForUpdate(RowSelection rowSelection, ProductPrice productPrice)
        {
            // Matches on the product No and then on the fixed filters. The And() is needed because
            // AddProductPriceFilters begins with a condition, not with And().
            rowSelection.StringColumnValue(ProductPriceProductNoColumn, ComparisonOperator.Equal, productPrice.No);
            rowSelection.And();

            AddProductPriceFilters(rowSelection);
        }

        /// <summary>
        /// Add ProductPrice-related filters to Selection representing Rows from ProductPrices Table.
        /// </summary>
        /// <param name="rowSelection">Selection representing Rows from ProductPrices Table.</param>
        void AddProductPriceFilters(RowSelection rowSelection)
        {
            // Requires each of these eleven ProductPrices columns to equal 0. The join read and
            // the update key share this method, so any change here changes which price row both of
            // them see. Any new condition needs an And() before it.
            rowSelection.IntegerColumnValue(2641L, ComparisonOperator.Equal, 0);
            rowSelection.And();
            rowSelection.IntegerColumnValue(2642L, ComparisonOperator.Equal, 0);
            rowSelection.And();
            rowSelection.IntegerColumnValue(5711L, ComparisonOperator.Equal, 0);
            rowSelection.And();
            rowSelection.IntegerColumnValue(8670L, ComparisonOperator.Equal, 0);
            rowSelection.And();
            rowSelection.IntegerColumnValue(2636L, ComparisonOperator.Equal, 0);
            rowSelection.And();
            rowSelection.IntegerColumnValue(3079L, ComparisonOperator.Equal, 0);
            rowSelection.And();
            rowSelection.IntegerColumnValue(5710L, ComparisonOperator.Equal, 0);
            rowSelection.And();
            rowSelection.IntegerColumnValue(2638L, ComparisonOperator.Equal, 0);
            rowSelection.And();
            rowSelection.IntegerColumnValue(2639L, ComparisonOperator.Equal, 0);
            rowSelection.And();
            rowSelection.IntegerColumnValue(2633L, ComparisonOperator.Equal, 0);
            rowSelection.And();
            rowSelection.IntegerColumnValue(2634L, ComparisonOperator.Equal, 0);
        }
    #endregion
    
    #region ProductCategory-related methods

        /// <summary>
        /// Fixed column numbers in the categories table. ProductCategoryNoColumn serves as both the
        /// lookup key and the update key.
        /// </summary>
        const long ProductCategoryNoColumn = 8456;
        const long ProductCategoryNameColumn = 8457;
        const long ProductCategoryChangedDateColumn = 8459;
        const long ProductCategoryChangedTimeColumn = 8460;

        /// <summary>
        /// Every category operation in this region uses this table.
        /// </summary>
        Visma.BusinessModel.T ProductCategoryTable { get { return Visma.BusinessModel.T.BothCategories; } }

        /// <summary>
        /// Gets both product and case categories created/changed after the time specified and before this Dalveren's start.
        /// </summary>
        /// <param name="fromUtc">UTC.</param>
        /// <returns>Collection of ProductCategories.</returns>
        public ICollection<ProductCategory> GetProductCategoriesChangedSince(DateTime fromUtc)
        {
            // The connection lives only for the using block, so the changes are collected before
            // it is disposed.
            using (var connection = new BelnoRaConnection(Configuration))
            {
                var selection = connection.UseTable(ProductCategoryTable)
                                          .SelectRows();
                // Same day-level date filter as for products. Categories get no do-not-transfer
                // filter.
                selection.IntegerColumnValue(ProductCategoryChangedDateColumn,
                                             ComparisonOperator.GreaterThanOrEqual,
                                             (int)BelnoRaUtil.ToLocalDateLong(fromUtc));

                return GetChangesSince(connection,
                                       selection,
                                       fromUtc,
                                       AddProductCategoryResultColumns,
                                       NewProductCategoryFrom);
            }
        }

        /// <summary>
        /// Gets ProductCategory with the specified No.
        /// </summary>
        /// <param name="no">No of the ProductCategory to return.</param>
        /// <returns>ProductCategory.</returns>
        public ProductCategory GetProductCategoryByNo(long no)
        {
            using (var connection = new BelnoRaConnection(Configuration))
            {
                // SelectRow is used because a single category is expected for a given No.
                var selection = connection.UseTable(ProductCategoryTable)
                                          .SelectRow();
                // no is narrowed to int for the comparison. In the default unchecked context, a
                // value outside the int range is truncated first.
                selection.IntegerColumnValue(ProductCategoryNoColumn,
                                             ComparisonOperator.Equal,
                                             (int)no);

                // GetEntity is handed the projection and mapper delegates used by every category
                // read.
                return GetEntity(connection,
                                 selection,
                                 AddProductCategoryResultColumns,
                                 NewProductCategoryFrom);
            }
        }

        /// <summary>
        /// Adds new ProductCategory.
        /// </summary>
        /// <param name="productCategory">ProductCategory to add.</param>
        /// <returns>Added ProductCategory.</returns>
        public ProductCategory AddProductCategory(ProductCategory productCategory)
        {
            // Checked before anything is written to the table.
            if (productCategory == null) throw new ArgumentNullException(nameof(productCategory));

            // Returns what AddEntity maps back from the added row. There is no re-read here,
            // unlike AddProduct.
            return AddEntity(ProductCategoryTable,
                             productCategory,
                             SetRowData,
                             AddProductCategoryResultColumns,
                             NewProductCategoryFrom);
        }

        /// <summary>
        /// Updates ProductCategory.
        /// </summary>
        /// <param name="productCategory">ProductCategory to update.</param>
        /// <returns>Updated ProductCategory.</returns>
        public ProductCategory UpdateProductCategory(ProductCategory productCategory)
        {
            // Checked before anything is written to the table.
            if (productCategory == null) throw new ArgumentNullException(nameof(productCategory));

            // Returns the UpdateEntity result directly, with no fallback to adding when no row
            // matched.
            return UpdateEntity(ProductCategoryTable,
                                productCategory,
                                SetPrimaryKeyDataForUpdate,
                                SetRowData,
                                AddProductCategoryResultColumns,
                                NewProductCategoryFrom);
        }

        /// <summary>
        /// Sets primary key data for ProductCategory being updated.
        /// </summary>
        /// <param name="rowSelection">Selection representing Row from BothCategories Table.</param>
        /// <param name="productCategory">ProductCategory.</param>
        void SetPrimaryKeyDataForUpdate(RowSelection rowSelection, ProductCategory productCategory)
        {
            // The category No is the sole key. SetRowData does not write it on update.
            rowSelection.IntegerColumnValue(ProductCategoryNoColumn,
                                            ComparisonOperator.Equal,
                                            productCategory.No);
        }

        /// <summary>
        /// Adds result columns to Selection representing Rows from both (cases and products) categories tables.
        /// </summary>
        /// <param name="rowSet">Selection representing Rows from both (cases and products) categories tables.</param>
        void AddProductCategoryResultColumns(RowSet rowSet)
        {
            // Every column that NewProductCategoryFrom reads must be listed here.
            var projection = rowSet.ProjectColumns();

            projection.AddColumn(ProductCategoryNoColumn);
            projection.AddColumn(ProductCategoryNameColumn);
            projection.AddColumn(ProductCategoryChangedDateColumn);
            projection.AddColumn(ProductCategoryChangedTimeColumn);
        }

        /// <summary>
        /// Creates ProductCategory from ResultRow representing Row from both (cases and products) categories tables.
        /// </summary>
        /// <param name="resultRow">ResultRow representing Row from both (cases and products) categories tables.</param>
        /// <returns>ProductCategory.</returns>
        ProductCategory NewProductCategoryFrom(ResultRow resultRow)
        {
            // The changed date and time columns are combined into UTC, in the same way as for
            // products.
            return new ProductCategory()
            {
                No = resultRow.GetIntegerValue(ProductCategoryNoColumn),
                Name = resultRow.GetStringValue(ProductCategoryNameColumn),
                ChangedDateTime = resultRow.GetDateTimeUtc(ProductCategoryChangedDateColumn,
                                                           ProductCategoryChangedTimeColumn)
            };
        }

        /// <summary>
        /// Sets data for Row representing a ProductCategory based on the ProductCategory data.
        /// </summary>
        /// <param name="row">Row representing a ProductCategory.</param>
        /// <param name="productCategory">ProductCategory.</param>
        /// <param name="adding">Indicates whether to add the data or update existing ones.</param>
        void SetRowData(Row row, ProductCategory productCategory, bool adding)
        {
            if (adding)
            {
                // A No of 0 lets the row suggest a number, while any other No is written as given.
                // For example, No 0 calls SuggestValue and No 15 stores 15.
                if (productCategory.No == 0)
                {
                    row.SuggestValue(ProductCategoryNoColumn);
                }
                else
                {
                    row.SetIntegerValue(ProductCategoryNoColumn, productCategory.No);
                }
            }

            // The name is written on both add and update.
            row.SetStringValue(ProductCategoryNameColumn, productCategory.Name);
        }
        #endregion

        /// <summary>
        /// Parsed from configuration on every access, with case-sensitive matching. A missing name
        /// or an unknown name is rethrown as BelnoRaConnectorException with the parse error as the
        /// inner exception.
        /// </summary>
        Visma.BusinessModel.T ProjectTable
        {
            get
            {
                try
                {
                    var enumName = Configuration.BelnoRaApiProject;

                    return (Visma.BusinessModel.T)Enum.Parse(typeof(Visma.BusinessModel.T), enumName);
                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException(
                        "Please, add value for BelnoRaApiProject with correct value (e.g. OrgUnit2) to configuration.",
                        ex);
                }
            }
        }

        /// <summary>
        /// Maps the project table to its column enum type in the C namespace. Only OrgUnit1 to
        /// OrgUnit12 are accepted, and any other table throws. Every project column property goes
        /// through this mapping.
        /// </summary>
        Type ProjectColumnType
        {
            get
            {
                switch (ProjectTable)
                {
                    case T.OrgUnit1:
                        return typeof(C.OrgUnit1);
                    case T.OrgUnit2:
                        return typeof(C.OrgUnit2);
                    case T.OrgUnit3:
                        return typeof(C.OrgUnit3);
                    case T.OrgUnit4:
                        return typeof(C.OrgUnit4);
                    case T.OrgUnit5:
                        return typeof(C.OrgUnit5);
                    case T.OrgUnit6:
                        return typeof(C.OrgUnit6);
                    case T.OrgUnit7:
                        return typeof(C.OrgUnit7);
                    case T.OrgUnit8:
                        return typeof(C.OrgUnit8);
                    case T.OrgUnit9:
                        return typeof(C.OrgUnit9);
                    case T.OrgUnit10:
                        return typeof(C.OrgUnit10);
                    case T.OrgUnit11:
                        return typeof(C.OrgUnit11);
                    case T.OrgUnit12:
                        return typeof(C.OrgUnit12);
                    default:
                        throw new BelnoRaConnectorException("Please, add key BelnoRaApiProject with correct value (OrgUnit1, ..., OrgUnit12) to configuration file in section configuration.appSettings.");
                }
            }
        }

        /// <summary>
        /// OrgUnit1 to OrgUnit6 use integer project numbers, and OrgUnit7 to OrgUnit12 use string
        /// numbers. ProjectNoNull depends on this split.
        /// </summary>
        Type ProjectNoColumnDataType
        {
            get
            {
                switch (ProjectTable)
                {
                    case T.OrgUnit1:
                    case T.OrgUnit2:
                    case T.OrgUnit3:
                    case T.OrgUnit4:
                    case T.OrgUnit5:
                    case T.OrgUnit6:
                        return typeof(int);
                    case T.OrgUnit7:
                    case T.OrgUnit8:
                    case T.OrgUnit9:
                    case T.OrgUnit10:
                    case T.OrgUnit11:
                    case T.OrgUnit12:
                        return typeof(string);
                    default:
                        throw new BelnoRaConnectorException("Please, add key BelnoRaApiProject with correct value (OrgUnit1, ..., OrgUnit12) to configuration file in section configuration.appSettings.");
                }
            }
        }

        /// <summary>
        /// Builds the column name from the table name. For example, OrgUnit2 gives "OrgUnit2No",
        /// which is parsed case-insensitively in C.OrgUnit2 and then converted to int and long.
        /// </summary>
        long ProjectNoColumnNumber
        {
            get
            {
                return (int)Enum.Parse(ProjectColumnType, ProjectTable + "No", true);
            }
        }

        /// <summary>
        /// The GUID column name comes from configuration and is matched case-insensitively. Any
        /// failure is rethrown with a configuration hint.
        /// </summary>
        long ProjectGuidColumnNumber
        {
            get
            {
                try
                {
                    var enumName = Configuration.BelnoRaApiProjectGuid;

                    return (int)Enum.Parse(ProjectColumnType, enumName, true);
                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiProjectGUID with correct value (e.g. Inf2) to configuration.",
                        ex);
                }
            }
        }

        /// <summary>
        /// Parsed case-sensitively and not wrapped, so a missing member surfaces as the
        /// ArgumentException that Enum.Parse throws.
        /// </summary>
        long ProjectNameColumnNumber
        {
            get
            {
                return (int)Enum.Parse(ProjectColumnType, "Name");
            }
        }

        long ProjectCustomerNoColumnNumber
        {
            get
            {
                return (int)Enum.Parse(ProjectColumnType, "CustomerNo");
            }
        }

        /// <summary>
        /// The department column is the one named after DepartmentTable's enum name.
        /// </summary>
        long ProjectDepartmentNoColumnNumber
        {
            get
            {
                return (int)Enum.Parse(ProjectColumnType, DepartmentTable.ToString());
            }
        }

        /// <summary>
        /// Resolved by name in the selected OrgUnit column enum, in the same way as the other fixed
        /// project columns.
        /// </summary>
        long ProjectOfficialNoColumnNumber
        {
            get
            {
                return (int)Enum.Parse(ProjectColumnType, "Official");
            }
        }

        /// <summary>
        /// Resolved by name in the selected OrgUnit column enum, in the same way as the other fixed
        /// project columns.
        /// </summary>
        long ProjectContactNoColumnNumber
        {
            get
            {
                return (int)Enum.Parse(ProjectColumnType, "Contact");
            }
        }

        /// <summary>
        /// Resolved by name in the selected OrgUnit column enum, in the same way as the other fixed
        /// project columns.
        /// </summary>
        long ProjectCurrencyNoColumnNumber
        {
            get
            {
                return (int)Enum.Parse(ProjectColumnType, "CurrencyNo");
            }
        }

        /// <summary>
        /// The changed date and time columns are resolved separately, in the same way as the date
        /// and time columns used for products.
        /// </summary>
        long ProjectChangedDateColumnNumber
        {
            get
            {
                return (int)Enum.Parse(ProjectColumnType, "ChangedDate");
            }
        }

        long ProjectChangedTimeColumnNumber
        {
            get
            {
                return (int)Enum.Parse(ProjectColumnType, "ChangedTime");
            }
        }

        /// <summary>
        /// The empty project number depends on the table's number type: an empty string for
        /// string-numbered tables and a boxed int 0 for the others.
        /// </summary>
        public object ProjectNoNull
        {
            get
            {
                if (ProjectNoColumnDataType == typeof(string))
                {
                    return string.Empty;
                }
                return 0;
            }
        }

        /// <summary>
        /// Optional, so it returns null when no field name is configured. The match is
        /// case-sensitive, unlike the GUID and short-name lookups.
        /// </summary>
        long? ProjectDoNotTransferColumnNumber
        {
            get
            {
                try
                {
                    var enumName = Configuration.BelnoRaApiProjectDoNotTransferFieldName;
                    // An empty setting returns before parsing, so it never reaches the exception
                    // handler.
                    if (string.IsNullOrEmpty(enumName)) return null;

                    return (int)Enum.Parse(ProjectColumnType, enumName);

                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException(
                        "Please, add value for BelnoRaApiProjectDoNotTransferFieldName with correct value (e.g. Group1) to configuration.",
                        ex);
                }
            }
        }

        /// <summary>
        /// The setting must parse as a long. When it does not, the message depends on whether a
        /// flag column is configured, and checking that can itself throw a configuration error.
        /// </summary>
        long ProjectDoNotTransferValue
        {
            get
            {
                long valueToSet;
                var value = Configuration.BelnoRaApiProjectDoNotTransferValue;
                if (!string.IsNullOrEmpty(value) && long.TryParse(value, out valueToSet))
                    return valueToSet;

                // Having a flag column but no valid value is a configuration error. Using this
                // property with no flag column at all is reported by the next throw.
                if (ProjectDoNotTransferColumnNumber != null)
                    throw new BelnoRaConnectorException("Please, add value for BelnoRaApiProjectDoNotTransferValue with correct value (e.g. 1) to configuration.");

                throw new BelnoRaConnectorException("Please, do not use ProjectDoNotTransferValue property when BelnoRaApiProjectDoNotTransferFieldName is not defined!");
            }
        }

        /// <summary>
        /// Optional: returns null when the setting is empty, and otherwise matches the name
        /// case-insensitively. An unknown name is rethrown as BelnoRaConnectorException.
        /// </summary>
        long? ProjectShortNameColumnNumber
        {
            get
            {
                try
                {
                    var columnName = Configuration.BelnoRaAPICaseShortName;
                    if (string.IsNullOrEmpty(columnName)) return null;

                    return (int)Enum.Parse(ProjectColumnType, columnName, true);
                }
                catch (Exception ex)
                {
                    throw new BelnoRaConnectorException(
                        "Please, add value for BelnoRaAPICaseShortName to configuration.", ex);
                }
            }
        }
    }
}
