/*
 * Holds the shared state and helpers of the Visma Global client. These are a connection built from
 * the configuration, whose server backs every GlobalComponent in the partial class, plus string
 * and number-list helpers, disposal, and the mapping between Article entities and the article
 * table. ReadArticle and UpdateVismaArticle copy field by field between an entity and the current
 * record of a GlobalComponent. GetArticle positions that record by GUID or article number, and
 * AddArticle either updates a found article's GUID or inserts a new one and reads it back. Reading
 * an article also opens separate components for its unit types and VAT rate.
 */
using RG_SRVLib;

using System;
using System.Collections.Generic;
using ElbeDor.Connector.VismaGlobal.Entities;
using ElbeDor.Integrations.Configurations.VismaGlobal;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : ElbeDor.Connector.VismaClient, IDisposable
    {
        #region Fields

        /// <summary>
        /// Backing field of Connection; it is set in both constructors and disposed by
        /// Dispose(true).
        /// </summary>
        private VismaGlobalConnection _connection;

		#endregion

		#region Constructor
        /// <summary>
        /// Both constructors build the connection immediately from the configuration; the second
        /// also passes the settings file to the base class.
        /// </summary>
        public VismaGlobalClient(Configuration configuration)
        {
			Configuration = configuration;
            Connection = new VismaGlobalConnection(configuration);
		}

        public VismaGlobalClient(Configuration configuration, ElbeDor.Integration.AppSettingsFile appSettings) : base(appSettings)
        {
            Configuration = configuration;
            Connection = new VismaGlobalConnection(configuration);
        }

		#endregion

		#region Properties

        Configuration Configuration { get; set; }

        VismaGlobalConnection Connection
        {
            get { return _connection; }
            set { _connection = value; }
        }

		/// <summary>
		/// Every GlobalComponent in this class is opened on this server, so the connection must
		/// exist and not yet be disposed.
		/// </summary>
		RG_SRVLib.Interop.GlobalServerComponent Server
		{
            get { return Connection.Server; }
		}

		#endregion

		#region Methods

        /// <summary>
        /// Cuts inputOutputString to at most length characters at the last whitespace or
        /// punctuation within the first length characters, and returns the rest through
        /// remainingString; a null input becomes empty. A whitespace break is dropped, while a
        /// punctuation mark stays with the first part. Example with length 10: "abc, defghijklm"
        /// finds the space at index 4, giving "abc," and "defghijklm".
        /// </summary>
        private void SplitString(int length, ref string inputOutputString, out string remainingString)
        {
            if (inputOutputString == null)
                inputOutputString = string.Empty;

            // Strings no longer than length are left as they are, with an empty remainder.
            if (inputOutputString.Length > length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    if (char.IsWhiteSpace(inputOutputString[i]) || char.IsPunctuation(inputOutputString[i]))
                    {
                        remainingString = inputOutputString.Substring(i + 1);
                        inputOutputString = inputOutputString.Substring(0, char.IsPunctuation(inputOutputString[i]) ? i + 1 : i);
                        return;
                    }
                }
                // With no break point, the string is cut hard; 12 characters with length 10 give
                // 10 and 2.
                remainingString = inputOutputString.Substring(length);
                inputOutputString = inputOutputString.Substring(0, length);
                return;
            }
            remainingString = string.Empty;
        }

        /// <summary>
        /// Parses a comma-separated list of numbers and inclusive ranges, so "1, 3-5" gives 1, 3,
        /// 4, 5. Empty entries are skipped, null input yields an empty list, and a range whose
        /// start exceeds its end adds nothing. Text that is not a number makes long.Parse throw
        /// FormatException.
        /// </summary>
        private List<long> ParseValues(string input)
        {
            List<long> output = new List<long>();

            foreach (var value in (input ?? string.Empty).Split(','))
            {
                var currentValue = value.Trim();

                if (!string.IsNullOrEmpty(currentValue))
                {

                    // Only the first hyphen splits a range, so the text after it must be a single
                    // number.
                    var indexOf = currentValue.IndexOf('-');

                    if (indexOf == -1)
                        output.Add(long.Parse(currentValue));
                    else
                    {
                        long start = long.Parse(currentValue.Remove(indexOf).TrimEnd());
                        long end = long.Parse(currentValue.Substring(indexOf + 1).TrimStart());
                        for (long i = start; i <= end; i++)
                            output.Add(i);
                    }
                }
            }
            
            return output;
        }
		#endregion



		#region IDisposable
		private bool _disposed;

		/// <summary>
		/// The connection is disposed only on an explicit Dispose call; from the finalizer
		/// (disposing false) nothing is released, because the connection may already have been
		/// finalized. After the first call, _disposed makes later calls do nothing.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					Connection.Dispose();
				}

				_disposed = true;
			}
		}

		~VismaGlobalClient()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
		}
		#endregion
		#region Article
        /// <summary>
        /// Copies the current record of globalComponent into the entity, then loads the article's
        /// unit types and VAT rate through separate components. A searchCache, when given, lets
        /// GetArticleVat reuse rates already found for the same tax class.
        /// </summary>
        private void ReadArticle(GlobalComponent globalComponent, Article entity, SearchCache searchCache = null)
		{
			entity.Volume = globalComponent.GetDouble(5604);
			entity.ArticleNo = globalComponent.GetStr(1979);			// ARTNO
			entity.Name = globalComponent.GetStr(1987);				// ARTNAME
			entity.AltArtNo = globalComponent.GetStr(1993);			// ALTARTNO
			entity.MainGroupNo = globalComponent.GetInt(1981);			// MAINGROUPNO
			entity.UnitOnOrder = globalComponent.GetDouble(2025);		// UNITONORDER
			entity.UnitOnReminder = globalComponent.GetDouble(2028);	// UNITOREMAIND
			entity.UnitOnPurchase = globalComponent.GetDouble(2027);	// UNITONPURCH
			entity.UnitInStock = globalComponent.GetDouble(2026);		// UNITONHAND
			entity.AltSupplierNo = globalComponent.GetInt(2021);		// ALTSUPNO
			entity.ArtTypeNo = globalComponent.GetInt(1978);			// ARTTYPENO
			entity.AutoPricePeriodOrderYesNo = (short)globalComponent.GetInt(1999);	// UCPERIOD /W
			entity.CalcFactor = globalComponent.GetDouble(2005);		// CALCFACTOR
			entity.CatalogRef = globalComponent.GetStr(6384);			// CATALOGREF
			entity.ComplaintPeriod = globalComponent.GetInt(2651);		// COMPLAINTPERIOD
			entity.CostingMethods = globalComponent.GetInt(3018);		// COSTINGMETHODSNO
			entity.CountedUnit = globalComponent.GetDouble(2030);		// COUNTEDUNITS VC
			entity.CountedYesNo = (short)globalComponent.GetInt(2031);	// COUNTED VC
			entity.Created = globalComponent.GetTimeStamp(4698);       // CREATED
			entity.CreatedBy = globalComponent.GetInt(4697);			// CREATEDBY
			entity.CustomerRestrictionsYesNo = (short?)globalComponent.GetInt(5761);	// CUSTOMERRESTRICTIONSYESNO
			entity.DepNo = globalComponent.GetInt(2791);				// DEPNO
			entity.DiscountGrpArtNo = globalComponent.GetInt(1980);	// DISCGROUP
			entity.EANNo = globalComponent.GetStr(1992);				// EANNO
			entity.EmployeeNo = globalComponent.GetInt(2793);			// EMPLNO
			entity.EnvironmentDutyProfileNo = globalComponent.GetInt(5453);		// ENVIRONMENTDUTYPROFILENO
			entity.EUFiguresNo = globalComponent.GetInt(6065);					// EUFIGURESNO
			entity.ExtraCostUnitIIINo = globalComponent.GetInt(4590);				// EXTRACOSTUNITIIINO
			entity.ExtraCostUnitIINo = globalComponent.GetInt(4589);				// EXTRACOSTUNITIINO
			entity.ExtraCostUnitINo = globalComponent.GetInt(4588);				// EXTRACOSTUNITINO
            entity.ExtraCostUnitIVNo = globalComponent.GetInt(4591);				// EXTRACOSTUNITIVNO
            entity.ExtraIntermediateGroupNo1 = globalComponent.GetInt(5647);			// EXTRAINTERMEDIATEGROUPNO1
			entity.ExtraIntermediateGroupNo2 = globalComponent.GetInt(5650);			// EXTRAINTERMEDIATEGROUPNO2
			entity.ExtraIntermediateGroupNo3 = globalComponent.GetInt(5653);			// EXTRAINTERMEDIATEGROUPNO3
			entity.ExtraMainGroupNo1 = globalComponent.GetInt(5646);			// EXTRAMAINGROUPNO1
			entity.ExtraMainGroupNo2 = globalComponent.GetInt(5649);			// EXTRAMAINGROUPNO2
			entity.ExtraMainGroupNo3 = globalComponent.GetInt(5652);			// EXTRAMAINGROUPNO3
			entity.ExtraSubGroupNo1 = globalComponent.GetInt(5648);			// EXTRASUBGROUPNO1
			entity.ExtraSubGroupNo2 = globalComponent.GetInt(5651);			// EXTRASUBGROUPNO2
			entity.ExtraSubGroupNo3 = globalComponent.GetInt(5654);			// EXTRASUBGROUPNO3
			entity.FullCost = globalComponent.GetDouble(2006);			// FULLCOST								
			entity.GenPurchaseProfileNo = globalComponent.GetInt(6628);	// GENPURCHASEPROFILENO 	
			entity.GrossPrice = globalComponent.GetDouble(2008);			// GROSSPRICE
			entity.GuaranteePeriod = globalComponent.GetInt(2652);            // GUARANTEEPERIOD
			entity.InActiveYesNo = (short)globalComponent.GetInt(2529);                // INACTIVE
			entity.IntermediateGroupNo = globalComponent.GetInt(5645);			// INTERMEDIATEGROUPNO
			entity.LastMovementDate = globalComponent.GetTimeStamp(2023);		// LASTMOVEDATE 
			entity.LastUpdate = globalComponent.GetTimeStamp(4109);			// LASTUPDATE
			entity.LastUpdatedBy = globalComponent.GetInt(4699);			// LASTUPDATEDBY
			entity.LoanPrice = globalComponent.GetDouble(3843);			// LOANPRICE
			entity.LoanPricePeriodInDays = globalComponent.GetStr(3844);		// LOANPRICEPERIOD			
			entity.Location = globalComponent.GetStr(2542);					// LOCATION	
			entity.MainStructureArtYesNo = (short)globalComponent.GetInt(2019);		// MAINSTRUCTUREART 
			entity.MainSupplierNo = globalComponent.GetInt(1986);								// MAINSUPNO
			entity.MarketingSupport = globalComponent.GetDouble(5488);									// MARKETINGSUPPORT
			entity.MaxStock = globalComponent.GetDouble(1995);																	// MAXSTOCK
			entity.MergeToArticleNo = globalComponent.GetStr(7568);			// MERGETOARTICLENO
			entity.MinStock = globalComponent.GetDouble(1996);													// MINSTOCK
			entity.MiscArticleYesNo = (short)globalComponent.GetInt(6921);								// MISCARTICLE
			entity.NotBreakageYesNo = (short)globalComponent.GetInt(5808);								// NOTBREAKAGE
			entity.NumberOfDeliveryDays = globalComponent.GetInt(2003);			// NUMBEROFDELIVERYDAYS
			entity.NumberOfFreightDays = globalComponent.GetInt(6760);			// NUMBEROFFREIGHTDAYS
			entity.NumberOfPackages = globalComponent.GetInt(4360);			// NUMBEROFPACKAGES
			entity.OfferPrice = globalComponent.GetDouble(2016);			// OFFERPRICE
			entity.PackingWeight = globalComponent.GetDouble(1998);			// PACKINGWEIGHT
			entity.PLUNo = globalComponent.GetStr(1994);					// PLUCODE
			entity.PostingTemplateNo = globalComponent.GetInt(2541);			// POSTINGTEMPLATENO
			entity.Price1 = globalComponent.GetDouble(2011);              // PRICE1
			entity.Price2 = globalComponent.GetDouble(2012);			// PRICE2
			entity.Price3 = globalComponent.GetDouble(2013);			// PRICE3
			entity.Price4 = globalComponent.GetDouble(2014);			// PRICE4
			entity.Price5 = globalComponent.GetDouble(2015);			// PRICE5
			entity.PriceCalcMethodsNo = globalComponent.GetInt(1982);			// PRICECALCMETHODSNO
			entity.PriceCalculationNo = globalComponent.GetInt(1985);			// PRICECALCNO
			entity.PriceMarkUpGroup = globalComponent.GetInt(3017);			// PRICEMARKUPGROUP

			entity.ProductNo = globalComponent.GetInt(1984);								// PRODUCTNO
			entity.ProjectNo = globalComponent.GetInt(2792);				// PROJECTNO
			entity.PurchasePacking = globalComponent.GetDouble(2004);			// PURCHASEPACKING
			entity.PurchasePrice = globalComponent.GetDouble(2009);			// PURCHASEPRICE
			entity.QuantityPerUnitPurchase = globalComponent.GetDouble(1991);			// QPUNITPURCHASE				
			entity.QuantityPerUnitSale = globalComponent.GetDouble(1989);			// QPUNITSALE				
			entity.QuantityPerUnitTextPurchase = globalComponent.GetStr(1990);			// QPUNITTEXTPURCHASE		
			entity.QuantityPerUnitTextSale = globalComponent.GetStr(1988);			// QPUNITTEXTSALE			
			entity.RegistrationDate = globalComponent.GetTimeStamp(2032);			// REGISTRATIONDATE			
			entity.SalaryDeductionTypeNo = globalComponent.GetInt(1983);			// SALARYDEDUCTIONTYPENO	
			entity.SerialNoProfileNo = globalComponent.GetInt(3021);			// SERIALNOPROFILENO		
			entity.SpecialDutyProfileNo = globalComponent.GetInt(5454);			// SPECIALDUTYPROFILENO		
			entity.StartDateOfferPrice = globalComponent.GetTimeStamp(2017);			// STARTDATEOFFERPRICE		
			entity.StockProfileNo = globalComponent.GetInt(3583);			// STOCKPROFILENO			
			entity.StopDateOfferPrice = globalComponent.GetTimeStamp(2018);			// STOPDATEOFFERPRICE		
			entity.StorageTypeNo = globalComponent.GetInt(4359);			// STORAGETYPENO			
			entity.SubGroupNo = globalComponent.GetInt(1977);			// SUBGROUPNO				
			entity.SuggestedRetailPrice = globalComponent.GetDouble(2007);			// SUGGESTEDRETAILPRICE		
			entity.SupplArtName = globalComponent.GetStr(7193);			// SUPPLARTNAME				
			entity.SupplArtNo = globalComponent.GetStr(2020);			// SUPPLARTNO				
			entity.SuppliersSuggestedRetailPrice = globalComponent.GetDouble(2880);			// SUPPLIERSSUGGESTEDRETAILPRICE
			entity.SupplPrice = globalComponent.GetDouble(2010);			// SUPPLPRICE				
			entity.TypeOfGuaranteeNo = globalComponent.GetInt(3399);			// TYPEOFGUARANTEENO		
			entity.UnitOnLoan = globalComponent.GetDouble(2029);			// UNITONLOAN				
			entity.UnitTypeNo = globalComponent.GetInt(5489);			// UNITTYPENO				
			entity.UtilityBits = globalComponent.GetStr(4182);			// UTILITYBITS				
			entity.ValidFrom = globalComponent.GetTimeStamp(2890);			// VALIDFROM				
			entity.ValidTo = globalComponent.GetTimeStamp(2891);			// VALIDTO					
			entity.WareHouseNo = globalComponent.GetInt(2790);			// WAREHOUSENO				
			entity.Weight = globalComponent.GetDouble(1997);			// WEIGHT					
            entity.ShowOnWebYesNo = (short)globalComponent.GetInt(7606); // SHOWONWEB	
            entity.Name2 = globalComponent.GetStr(10011171); // NAME2
            entity.StdUnitCode = globalComponent.GetStr(10011420);    // STDUNITCODE
            entity.WebshopArticleYesNo = (short)globalComponent.GetInt(10011457); //WEBSHOPARTICLE      
            entity.WebshopLastAvailableInStock = globalComponent.GetDouble(10011579); //WEBSHOPLASTAVAILABLEINSTOCK   
            entity.PaymentTypeNo = globalComponent.GetInt(8111);        // PAYMENTTYPENO
            entity.CountryOfOriginNo = globalComponent.GetInt(8361);    // COUNTRYOFORIGINNO
            entity.NonStockItemYesNo = (short)globalComponent.GetInt(9166);   // NONSTOCKITEM
            entity.PicturePath = globalComponent.GetStr(9185);  // PICTUREPATH
            entity.MemoFilePath = globalComponent.GetStr(9186);  // MEMOFILEPATH
            entity.POSArticleInfo = globalComponent.GetStr(9188); // POSARTICLEINFO
            entity.DalverenGUID = globalComponent.GetStr(9310);  // SEVERAGUID
            entity.OutputTaxClassNo = globalComponent.GetInt(2540);        // OUTPUTTAXCLASSNO
			// These calls must stay last because GetArticleVat needs OutputTaxClassNo from the
			// line above and GetArticleUnits filters on ArticleNo. Unit types are appended, so
			// reading the same entity twice adds them twice.
			GetArticleUnits(entity);
            GetArticleVat(entity, searchCache);
        }

        /// <summary>
        /// Writes the entity into the current record without saving it; the caller finishes with
        /// AddNew or SaveRecord. Null numbers are written as 0 and null dates as DateTime.MinValue,
        /// so an absent value overwrites what the record held. Created, CreatedBy, LastUpdate and
        /// LastUpdatedBy are read by ReadArticle but not written here.
        /// </summary>
        private void UpdateVismaArticle(GlobalComponent globalComponent, Article entity, bool updateAll)
		{
			globalComponent.UpdateDouble(5604, entity.Volume ?? 0);
			globalComponent.SetValueFromStr(1979, entity.ArticleNo);
			globalComponent.UpdateStr(1987, entity.Name);
			globalComponent.UpdateStr(1993, entity.AltArtNo);
			globalComponent.UpdateInt(1981, entity.MainGroupNo ?? 0);
			globalComponent.UpdateDouble(2025, entity.UnitOnOrder ?? 0);
			globalComponent.UpdateDouble(2028, entity.UnitOnReminder ?? 0);
			globalComponent.UpdateDouble(2027, entity.UnitOnPurchase ?? 0);
			globalComponent.UpdateDouble(2026, entity.UnitInStock ?? 0);
			globalComponent.UpdateInt(2021, entity.AltSupplierNo ?? 0);
			globalComponent.UpdateInt(1978, entity.ArtTypeNo ?? 0);
			globalComponent.UpdateInt(1999, entity.AutoPricePeriodOrderYesNo ?? 0);
			globalComponent.UpdateDouble(2005, entity.CalcFactor ?? 0);
			globalComponent.UpdateStr(6384, entity.CatalogRef);
			globalComponent.UpdateInt(2651, entity.ComplaintPeriod ?? 0);
			globalComponent.UpdateInt(3018, entity.CostingMethods ?? 0);
			globalComponent.UpdateDouble(2030, entity.CountedUnit ?? 0);
			globalComponent.UpdateInt(2031, entity.CountedYesNo ?? 0);

			globalComponent.UpdateInt(5761, entity.CustomerRestrictionsYesNo ?? 0);
			globalComponent.UpdateInt(2791, entity.DepNo ?? 0);
			globalComponent.UpdateInt(1980, entity.DiscountGrpArtNo ?? 0);
			globalComponent.UpdateStr(1992, entity.EANNo);
			globalComponent.UpdateInt(2793, entity.EmployeeNo ?? 0);
			globalComponent.UpdateInt(5453, entity.EnvironmentDutyProfileNo ?? 0);
			globalComponent.UpdateInt(6065, entity.EUFiguresNo ?? 0);
			globalComponent.UpdateInt(4590, entity.ExtraCostUnitIIINo ?? 0);
			globalComponent.UpdateInt(4589, entity.ExtraCostUnitIINo ?? 0);
			globalComponent.UpdateInt(4588, entity.ExtraCostUnitINo ?? 0);
			globalComponent.UpdateInt(4591, entity.ExtraCostUnitIVNo ?? 0);
			globalComponent.UpdateInt(5647, entity.ExtraIntermediateGroupNo1 ?? 0);
			globalComponent.UpdateInt(5650, entity.ExtraIntermediateGroupNo2 ?? 0);
			globalComponent.UpdateInt(5653, entity.ExtraIntermediateGroupNo3 ?? 0);
			globalComponent.UpdateInt(5646, entity.ExtraMainGroupNo1 ?? 0);
			globalComponent.UpdateInt(5649, entity.ExtraMainGroupNo2 ?? 0);
			globalComponent.UpdateInt(5652, entity.ExtraMainGroupNo3 ?? 0);
			globalComponent.UpdateInt(5648, entity.ExtraSubGroupNo1 ?? 0);
			globalComponent.UpdateInt(5651, entity.ExtraSubGroupNo2 ?? 0);
			globalComponent.UpdateInt(5654, entity.ExtraSubGroupNo3 ?? 0);
			globalComponent.UpdateDouble(2006, entity.FullCost ?? 0);
			globalComponent.UpdateInt(6628, entity.GenPurchaseProfileNo ?? 0);
			globalComponent.UpdateDouble(2008, entity.GrossPrice ?? 0);
			globalComponent.UpdateInt(2652, entity.GuaranteePeriod ?? 0);
			globalComponent.UpdateInt(2529, entity.InActiveYesNo ?? 0);
			globalComponent.UpdateInt(5645, entity.IntermediateGroupNo ?? 0);
			globalComponent.SetTimeStamp(2023, entity.LastMovementDate.GetValueOrDefault());
			globalComponent.UpdateDouble(3843, entity.LoanPrice ?? 0);
			globalComponent.UpdateStr(3844, entity.LoanPricePeriodInDays);
			globalComponent.UpdateStr(2542, entity.Location);
			globalComponent.UpdateInt(2019, entity.MainStructureArtYesNo ?? 0);
			globalComponent.UpdateInt(1986, entity.MainSupplierNo ?? 0);
			globalComponent.UpdateDouble(5488, entity.MarketingSupport ?? 0);
			globalComponent.UpdateDouble(1995, entity.MaxStock ?? 0);
			globalComponent.UpdateStr(7568, entity.MergeToArticleNo);
			globalComponent.UpdateDouble(1996, entity.MinStock ?? 0);
			globalComponent.UpdateInt(6921, entity.MiscArticleYesNo ?? 0);
			globalComponent.UpdateInt(5808, entity.NotBreakageYesNo ?? 0);
			globalComponent.UpdateInt(2003, entity.NumberOfDeliveryDays ?? 0);
			globalComponent.UpdateInt(6760, entity.NumberOfFreightDays ?? 0);
			globalComponent.UpdateInt(4360, entity.NumberOfPackages ?? 0);
			globalComponent.UpdateDouble(2016, entity.OfferPrice ?? 0);
			globalComponent.UpdateDouble(1998, entity.PackingWeight ?? 0);
			globalComponent.UpdateStr(1994, entity.PLUNo);
			globalComponent.UpdateInt(2541, entity.PostingTemplateNo ?? 0);
			globalComponent.UpdateDouble(2011, entity.Price1 ?? 0);
			globalComponent.UpdateDouble(2012, entity.Price2 ?? 0);
			globalComponent.UpdateDouble(2013, entity.Price3 ?? 0);
			globalComponent.UpdateDouble(2014, entity.Price4 ?? 0);
			globalComponent.UpdateDouble(2015, entity.Price5 ?? 0);
			globalComponent.UpdateInt(1982, entity.PriceCalcMethodsNo ?? 0);
			globalComponent.UpdateInt(1985, entity.PriceCalculationNo ?? 0);
			globalComponent.UpdateInt(3017, entity.PriceMarkUpGroup ?? 0);
			globalComponent.UpdateInt(1984, entity.ProductNo ?? 0);
			globalComponent.UpdateInt(2792, entity.ProjectNo ?? 0);
			globalComponent.UpdateDouble(2004, entity.PurchasePacking ?? 0);
			globalComponent.UpdateDouble(2009, entity.PurchasePrice ?? 0);
			globalComponent.UpdateDouble(1991, entity.QuantityPerUnitPurchase ?? 0);
			globalComponent.UpdateDouble(1989, entity.QuantityPerUnitSale ?? 0);
			globalComponent.UpdateStr(1990, entity.QuantityPerUnitTextPurchase);
			globalComponent.UpdateStr(1988, entity.QuantityPerUnitTextSale);
			globalComponent.SetTimeStamp(2032, entity.RegistrationDate.GetValueOrDefault());
			globalComponent.UpdateInt(1983, entity.SalaryDeductionTypeNo ?? 0);
			globalComponent.UpdateInt(3021, entity.SerialNoProfileNo ?? 0);
			globalComponent.UpdateInt(5454, entity.SpecialDutyProfileNo ?? 0);
			globalComponent.SetTimeStamp(2017, entity.StartDateOfferPrice.GetValueOrDefault());
			globalComponent.UpdateInt(3583, entity.StockProfileNo ?? 0);
			globalComponent.SetTimeStamp(2018, entity.StopDateOfferPrice.GetValueOrDefault());
			globalComponent.UpdateInt(4359, entity.StorageTypeNo ?? 0);
			globalComponent.UpdateInt(1977, entity.SubGroupNo ?? 0);
			globalComponent.UpdateDouble(2007, entity.SuggestedRetailPrice ?? 0);
			globalComponent.UpdateStr(7193, entity.SupplArtName);
			globalComponent.UpdateStr(2020, entity.SupplArtNo);
			globalComponent.UpdateDouble(2880, entity.SuppliersSuggestedRetailPrice ?? 0);
			globalComponent.UpdateDouble(2010, entity.SupplPrice ?? 0);
			globalComponent.UpdateInt(3399, entity.TypeOfGuaranteeNo ?? 0);
			globalComponent.UpdateDouble(2029, entity.UnitOnLoan ?? 0);
			globalComponent.UpdateInt(5489, entity.UnitTypeNo ?? 0);
			globalComponent.SetTimeStamp(2890, entity.ValidFrom.GetValueOrDefault());
			globalComponent.SetTimeStamp(2891, entity.ValidTo.GetValueOrDefault());
			globalComponent.UpdateInt(2790, entity.WareHouseNo ?? 0);
			globalComponent.UpdateDouble(1997, entity.Weight ?? 0);
            globalComponent.UpdateInt(7606, entity.ShowOnWebYesNo ?? 0);                // SHOWONWEB				
            globalComponent.UpdateStr(10011171, entity.Name2);                  // NAME2
            globalComponent.UpdateStr(10011420, entity.StdUnitCode);                    // STDUNITCODE
            globalComponent.UpdateInt(10011457, entity.WebshopArticleYesNo ?? 0);        // WEBSHOPARTICLE       
            globalComponent.UpdateDouble(10011579, entity.WebshopLastAvailableInStock ?? 0); // WEBSHOPLASTAVAILABLEINSTOCK  
            globalComponent.UpdateInt(8111, entity.PaymentTypeNo ?? 0);              // PAYMENTTYPENO
            globalComponent.UpdateInt(8361, entity.CountryOfOriginNo ?? 0);          // COUNTRYOFORIGINNO
            globalComponent.UpdateInt(9166, entity.NonStockItemYesNo ?? 0);          // NONSTOCKITEM
            globalComponent.UpdateStr(9185, entity.PicturePath);                    // PICTUREPATH
            globalComponent.UpdateStr(9186, entity.MemoFilePath);                   // MEMOFILEPATH
            globalComponent.UpdateStr(9188, entity.POSArticleInfo);                 // POSARTICLEINFO     
            globalComponent.UpdateStr(9310, entity.DalverenGUID);                 // SEVERAGUID
            // Unlike the other fields, a null tax class leaves the record's current or initial
            // value in place, which GetArticleVat later relies on.
            if (entity.OutputTaxClassNo != null)
                globalComponent.UpdateInt(2540, entity.OutputTaxClassNo.Value);        // OUTPUTTAXCLASSNO
		}

		/// <summary>
		/// Looks the article up by GUID first, then by article number, and stops at the first
		/// match. With forEdit the record is only positioned for changing and the entity is left
		/// untouched; without it the found record is read into the entity.
		/// </summary>
		private bool GetArticle(GlobalComponent globalComponent, Article article, bool forEdit)
		{
			if (article == null)
				throw new ArgumentNullException("article");

            string filter;

            if (!string.IsNullOrEmpty(article.DalverenGUID))
            {
                // The GUID goes into an SQL string literal with its single quotes doubled.
                filter = string.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(9310), article.DalverenGUID.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filter);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadArticle(globalComponent, article, null);
                    }
                    return true;
                }
            }

            // Reached when there is no GUID or no record carries it, so an article found by number
            // may hold a different or empty GUID, which AddArticle then overwrites.
            if (!string.IsNullOrEmpty(article.ArticleNo))
            {
                filter = string.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(1979), article.ArticleNo.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filter);
                if (globalComponent.FetchFirst(forEdit))
                {
                    if (!forEdit)
                    {
                        ReadArticle(globalComponent, article, null);
                    }
                    return true;
                }
            }

            // With nothing found and forEdit false, the entity is filled from a fresh record of
            // initial values, overwriting the fields the lookup used, and false is returned.
            if (!forEdit)
            {
                globalComponent.InitData();
                globalComponent.SetInitialValues();
                ReadArticle(globalComponent, article);
                return false;
            }
            return false;
		}

		/// <summary>
		/// Fills the given article in place and returns whether a record matched; on false, it
		/// holds initial values instead.
		/// </summary>
		public bool GetArticle(Article article)
		{
			if (article == null) throw new ArgumentNullException("article");

            using (var globalComponent = new GlobalComponent(Server, ObjectNo.Article))
			{
                InitArticleNavigator(globalComponent);
                return GetArticle(globalComponent, article, false);
			}
		}

        /// <summary>
        /// Returns null for an empty number or when no article matches, so callers never receive
        /// the default-filled entity.
        /// </summary>
        public Article GetArticleByArticleNo(string articleNo)
        {
            if (string.IsNullOrEmpty(articleNo))
                return null;
            var article = new Article
            {
                ArticleNo = articleNo
            };
            using (var globalComponent = new GlobalComponent(Server, ObjectNo.Article))
            {
                InitArticleNavigator(globalComponent);
                return GetArticle(globalComponent, article, false) ? article : null;
            }
        }

		/// <summary>
		/// Appends one UnitType per row whose field 4149 equals the article number, and returns the
		/// new total count, which includes any types already in the list. ArticleNo must not be
		/// null, since Replace is called on it.
		/// </summary>
		private int GetArticleUnits(Article article)
		{
			if (article == null) throw new ArgumentNullException("article");
			using (var gcArtUnit = new GlobalComponent(Server, ObjectNo.ArtUnit))
			{
				gcArtUnit.EstablishData();
				gcArtUnit.BindData();

				string filter = string.Format(" {0} = '{1}' ", gcArtUnit.GetTableObjectName(4149), article.ArticleNo.Replace("'", "''"));
				gcArtUnit.SetFilterRequeryStr(filter);

				if (gcArtUnit.FetchFirst(false))
				{
					do
					{
                        var unitType = new Entities.Article.UnitType(gcArtUnit.GetInt(4150), gcArtUnit.GetStr(4152), gcArtUnit.GetInt(7527));
						article.UnitTypes.Add(unitType);
					} while (gcArtUnit.FetchNext(false));
				}

				return article.UnitTypes.Count;
			}
		}

        /// <summary>
        /// Sets article.Vat from the newest rate row of the article's tax class dated no later than
        /// the database server's current time; the descending sort on that date makes FetchFirst
        /// return it. Example: with rows dated last year, last month and next month, last month's
        /// rate is used.
        /// </summary>
        private void GetArticleVat(Article article, SearchCache searchCache)
        {
            if (article == null)
                throw new ArgumentNullException("article");

            if (!article.OutputTaxClassNo.HasValue)
                throw new ArgumentOutOfRangeException("article", article.OutputTaxClassNo, "Article tax class not set!");

            double? value;
            // A cache hit returns without opening a component; entries are keyed by tax class
            // number.
            if (searchCache != null && searchCache.VatRates.TryGetValue(article.OutputTaxClassNo.Value, out value))
            {
                article.Vat = value;
                return;
            }

            using (var gcTaxClassRate = new GlobalComponent(Server, ObjectNo.TaxClassRate))
            {
                gcTaxClassRate.EstablishData();
                gcTaxClassRate.BindData();

                string filter = string.Format(" {0} = {1}\r\n                        and {2} <= GetDate() ", gcTaxClassRate.GetTableObjectName(1884), article.OutputTaxClassNo, gcTaxClassRate.GetTableObjectName(1883));
                gcTaxClassRate.SetOrderStr(gcTaxClassRate.GetTableObjectName(1883) + " desc");
                gcTaxClassRate.SetFilterRequeryStr(filter);

                // When no rate row matches, Vat keeps its previous value, and that value is still
                // cached below.
                if (gcTaxClassRate.FetchFirst(false))
                {
                    article.Vat = gcTaxClassRate.GetDouble(1886);
                }
            }
            if (searchCache != null)
            {
                // Only reached when there is no cache or TryGetValue missed, so Add meets no
                // existing entry for this class.
                searchCache.VatRates.Add(article.OutputTaxClassNo.Value, article.Vat);
            }
        }

		/// <summary>
		/// Makes sure the article exists in Visma. A match by GUID or number only has its GUID
		/// brought in line with the entity and saved, with other fields unchanged. Otherwise a new
		/// record is built from initial values plus the entity's values and inserted. SaveUnitType
		/// runs in both cases.
		/// </summary>
		public void AddArticle(Article article)
		{
			if (article == null) throw new ArgumentNullException("article");
            using (var globalComponent = new GlobalComponent(Server, ObjectNo.Article))
			{
                InitArticleNavigator(globalComponent);
                // forEdit true leaves the entity's values intact, so they can still be written if
                // no record matches.
                if (GetArticle(globalComponent, article, true))
                {
                    if (globalComponent.GetStr(9310) != article.DalverenGUID)
                    {
                        globalComponent.UpdateStr(9310, article.DalverenGUID);
                        globalComponent.SaveRecord();
                    }
                }
                else
                {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    UpdateVismaArticle(globalComponent, article, true);
                    globalComponent.AddNew();
                    // Reading back after AddNew puts the values Visma stored, including defaults,
                    // unit types and VAT rate, into the caller's entity.
                    ReadArticle(globalComponent, article);
                }
                SaveUnitType(article, false);
			}
		}

        /// <summary>
        /// Returns the unit with this name, creating it with an incremented primary key when no row
        /// matches. The returned id and name come from the current record in both cases. name must
        /// not be null, since Replace is called on it.
        /// </summary>
        private Article.Unit GetOrSaveUnit(string name)
        {
            using (GlobalComponent globalComponent = new GlobalComponent(Server, ObjectNo.WorkUnit))
            {
                globalComponent.EstablishData();
                globalComponent.BindData();

                string filter = string.Format(" {0} = '{1}'", globalComponent.GetTableObjectName(7485), name.Replace("'", "''"));
                globalComponent.SetFilterRequeryStr(filter);
                if (!globalComponent.FetchFirst(true))
                {
                    globalComponent.InitData();
                    globalComponent.SetInitialValues();
                    globalComponent.UpdateStr(7485, name);
                    globalComponent.IncrementPrimaryKey();
                    globalComponent.AddNew();
                }
                return new Entities.Article.Unit(globalComponent.GetInt(7484), globalComponent.GetStr(7485));
            }
        }

		#endregion   
	}
}
