// Stand-in for Visma Business Services (Visma's client library for Visma Business), not Visma's code: the table,
// column and relation numbers (T, C.*, Fk.*) and the Meta model types that ElbeDor's BelnoRa connector uses. The numbers
// agree with the raw numbers the connector uses for the same columns; the data file's model (sample-data.json) holds
// every column with its data type and length.
namespace Visma.BusinessModel
{
    /// <summary>Table numbers (Associate_Address and Identifications are views of the Associate table).</summary>
    public enum T : int
    {
        Associate = 101, Associate_Address = 101, Identifications = 101, Countries = 102,
        Currencies = 103, Language = 104, MeasurementUnit = 105, PaymentTerm = 106,
        PeriodKey = 107, Product = 108, BothCategories = 109, Order = 110,
        GeneralLedgerTransaction = 111, UpdatedVoucher = 112, CustomerTransaction = 113, Text = 114,
        AccountNoSerie = 115, AutoInvoiceOperator = 116, Company = 117, UserCompany = 118,
        FreeInformation1 = 121, FreeInformation2 = 122, FreeInformation3 = 123, OrgUnit1 = 131,
        OrgUnit2 = 132, OrgUnit3 = 133, OrgUnit4 = 134, OrgUnit5 = 135,
        OrgUnit6 = 136, OrgUnit7 = 137, OrgUnit8 = 138, OrgUnit9 = 139,
        OrgUnit10 = 140, OrgUnit11 = 141, OrgUnit12 = 142, ProductPrices = 410,
        OrderRow = 504
    }
}

namespace Visma.BusinessModel.C
{
    // Column numbers per table; several names for one number are the same column.
    public enum Associate : int
    {
        AssociateNo = 4028, Name = 4029, IdentificationName = 4029, Address1 = 4030,
        AddressLine1 = 4030, Address2 = 4031, AddressLine2 = 4031, Address3 = 4032,
        AddressLine3 = 4032, Address4 = 4033, AddressLine4 = 4033, PostCode = 4034,
        ZipCode = 4034, PostAdrZipCode = 4034, PostalArea = 4035, AddressCity = 4035,
        PostAdrCity = 4035, CountryNo = 4036, PostAdrCountryCode = 4036, LanguageNo = 4037,
        ReadLanguageID = 4037, EmailAddress = 4039, EMailAdress = 4039, IdentificationMailAddress = 4039,
        Phone = 4040, TelephoneNo = 4040, PostAdrPhoneHome = 4040, CustomerNo = 4041,
        CurrencyID = 4043, PaymTermID = 4044, FaxNo1 = 4045, PostAdrPhoneFax = 4045,
        MobilePhone = 4046, EmployeeNo = 4047, Title = 4048, BusinessId = 4049,
        WebSite = 4050, AccSetNo = 4051, AssociateM2ID = 4052, Group1 = 4060,
        Group2 = 4061, Group3 = 4062, Group4 = 4063, Group5 = 4064,
        Group6 = 4065, Inf1 = 4080, Inf2 = 4081, Inf3 = 4082,
        Inf4 = 4083, Inf5 = 4084, Inf6 = 4085, TurnOver = 4090,
        NoOfEmployees = 4091, IntRate = 4092, ExtInvoiceOperID = 4093, EANLocationCode = 4094,
        CountryType = 4095, FoundAccountType = 4096, RelatedAssociateNo = 4097, CassiflyhouseAssociateCompleteName = 4098,
        ChangedDate = 4127, ChangedDateLong = 4127, UpTimeDate = 4127, ChangedTime = 4128,
        ChangedTimeLong = 4128, UpTimeTime = 4128, MainAssociateNo = 6476
    }

    public enum Address : int
    {
        Associate_No = 4028, Customer_Associate_No = 6476, Short_Name_Key = 4099, Name = 4029,
        Name_2 = 4100, Name_3 = 4101, Address_1 = 4030, Address_2 = 4031,
        Address_3 = 4032, Postal_Code = 4034, Phone_No = 4040, Timestamp_Changed_Date = 4127,
        Timestamp_Changed_Time = 4128
    }

    public enum Country : int
    {
        CountryNo = 548, CountryName = 549, IsoCountryCode = 550, CurrencyNo = 551,
        LanguageNo = 552, ChangedDate = 553, ChangedTime = 554
    }

    public enum Currency : int
    {
        CurrencyNo = 560, IsoCurrencyCode = 561, Name = 562, ChangedDate = 563,
        ChangedTime = 564
    }

    public enum Language : int
    {
        No = 570, Name = 571, ChangedDateLong = 572, ChangedTimeLong = 573
    }

    public enum MeasurementUnit : int
    {
        No = 580, Name = 581, ChangedDateLong = 582, ChangedTimeLong = 583
    }

    public enum PaymentTerm : int
    {
        PaymentTermNo = 590, PaymentTermName = 591, PaymentTermDays = 592, PaymentTermNonWorkingDays = 593,
        PaymentTermExportDate = 594, PaymentTermExportTime = 595
    }

    public enum PeriodKey : int
    {
        Key = 600, NumberOfPeriods = 601, Description = 602, KeyNoDebit = 603,
        KeyNoCredit = 604, KeyMonthsFirstPeriod = 605, ExportDate = 606, ExportTime = 607
    }

    public enum Product : int
    {
        No = 2578, ProductCategoryNo1 = 2590, ProductCategoryNo2 = 2591, ProductCategoryNo3 = 2592,
        Inf1 = 2610, Inf2 = 2611, Inf3 = 2612, Inf4 = 2613,
        Inf5 = 2614, Inf6 = 2615, Group1 = 2620, Group2 = 2621,
        Group3 = 2622, Group4 = 2623, Group5 = 2624, Group6 = 2625
    }

    public enum Order : int
    {
        No = 2875, OrderNo = 2875, OrderDocType = 2872, OrderOrderDate = 2873,
        OrderCustomerNo = 2874, OrderDeliveryAddress1 = 2876, OrderDeliveryAddress2 = 2877, OrderDeliveryPostalArea = 2878,
        OrderDeliveryCountryNo = 2879, OrderLanguageNo = 2880, OrderInvoiceRecipientNo = 2886, OrgUnit1 = 2887,
        OrgUnit2 = 2888, OrgUnit3 = 2889, OrgUnit4 = 2890, OrgUnit5 = 2891,
        OrgUnit6 = 2892, OrgUnit7 = 2893, OrgUnit8 = 2894, OrgUnit9 = 2895,
        OrgUnit10 = 2896, OrgUnit11 = 2897, OrgUnit12 = 2898, OrderReferenceOur = 2923,
        OrderReferenceYour = 2924, OrderCurrencyNo = 2928, OrderTermsNo = 2931, OrderInvoiceNumber = 2940,
        ChangedDateLong = 2945, OrderExportDate = 2945, OrderExportTime = 2946, Inf1 = 2950,
        Inf2 = 2951, Inf3 = 2952, Inf4 = 2953, Inf5 = 2954,
        Inf6 = 2955, SellerOrBuyer = 2960, Group1 = 2961, Group2 = 2962,
        Group3 = 2963, Group4 = 2964, Group5 = 2965, Group6 = 2966,
        OrderDeliveryAddress3 = 3783, OrderDeliveryAddress4 = 3784, OrderDeliveryPostalCode = 3785, OrderDueDate = 4723,
        OrderSalesPersonNo = 4791, OrderSenderAssociateNo = 6224, OrderCid = 11590
    }

    public enum OrderLine : int
    {
        OrderLineOrderNo = 3000, OrderLineLineNo = 3001, OrderLineProductNo = 3002, OrderLineTextCells = 3003,
        Description = 3003, OrderLineInvoicedQuantity = 3004, OrderLinePeriodKey = 3005, OrderLineUnitNo = 3006,
        OrderLineProductPricePerUnit = 3007, OrderLineProductCostPerUnit = 3008, OrderLineMaximumAmount = 3009, OrderLineExportDate = 3010,
        OrderLineExportTime = 3011, OrderLineEmployeeNo = 3012, OrderLineDeliveryDate = 3013, OrderLineTaxCode = 3014,
        OrgUnit1 = 3020, OrgUnit2 = 3021, OrgUnit3 = 3022, OrgUnit4 = 3023,
        OrgUnit5 = 3024, OrgUnit6 = 3025, OrgUnit7 = 3026, OrgUnit8 = 3027,
        OrgUnit9 = 3028, OrgUnit10 = 3029, OrgUnit11 = 3030, OrgUnit12 = 3031
    }

    public enum GeneralLedgerTransaction : int
    {
        VoucherJournalNo = 1540, EntryNo = 1541, BatchNo = 1542, VoucherNo = 1543,
        OrderNo = 1544, InvoiceNo = 1545, SupplierNo = 1546, Text = 1547,
        AdditionalText = 1548, Basis = 1549, VoucherType = 1550, IsCredit = 1551,
        AccountNo = 1553, EmployeeNo = 1554, VoucherDate = 1555, ChangedDateLong = 1556,
        ChangedTimeLong = 1557, OrgUnit1 = 1560, OrgUnit2 = 1561, OrgUnit3 = 1562,
        OrgUnit4 = 1563, OrgUnit5 = 1564, OrgUnit6 = 1565, OrgUnit7 = 1566,
        OrgUnit8 = 1567, OrgUnit9 = 1568, OrgUnit10 = 1569, OrgUnit11 = 1570,
        OrgUnit12 = 1571
    }

    public enum UpdatedVoucher : int
    {
        JournalLineNo = 5000, VoucherJournalNo = 5001, BatchNo = 5002, VoucherNo = 5003,
        OrderNo = 5004, InvoiceNo = 5005, SupplierNo = 5006, AmountAccountCurrency = 5007,
        AmountExcludingVatAccountCurrency = 5008, VoucherText = 5009, AdditionalText = 5010, VoucherType = 5011,
        DebitAccount = 5012, CreditAccount = 5013, EmployeeNo = 5014, VoucherDate = 5015,
        ChangedDate = 5016, ChangedTime = 5017, OrgUnit1 = 5020, OrgUnit2 = 5021,
        OrgUnit3 = 5022, OrgUnit4 = 5023, OrgUnit5 = 5024, OrgUnit6 = 5025,
        OrgUnit7 = 5026, OrgUnit8 = 5027, OrgUnit9 = 5028, OrgUnit10 = 5029,
        OrgUnit11 = 5030, OrgUnit12 = 5031
    }

    public enum CustomerTransaction : int
    {
        InvoiceNo = 680, CompanyPayReference = 681, CustomerNo = 682, ValueDate = 683,
        OCRPaidAmount = 684, NetAmount = 685, UpTimeDate = 686, UpTimeTime = 687
    }

    public enum Text : int
    {
        No = 620, Type = 621, Language = 622, Text1 = 623,
        ChangedDate = 624, ChangedTime = 625
    }

    public enum AccountNoSeries : int
    {
        No = 630, FromNo = 631, ToNo = 632, TimestampChangedDate = 633,
        TimestampChangedTime = 634
    }

    public enum AutoInvoiceOperator : int
    {
        No = 640, Code = 641, Description = 642, TimestampChangedDate = 643,
        TimestampChangedTime = 644
    }

    public enum Company : int
    {
        AssociateNo = 650, Name = 651, ChangedDate = 652, ChangedTime = 653
    }

    public enum UserCompany : int
    {
        LanguageNo = 660, ChangedDate = 661, ChangedTime = 662
    }

    public enum FreeInformation1 : int
    {
        PrimaryKey = 30100, Text1 = 30101, Text2 = 30102, Text3 = 30103,
        Text4 = 30104, EmployeeNo = 30105, OrderNo = 30106, OrderLineNo = 30107,
        ProductNo = 30108, CustomerNo = 30109, Value1 = 30110, Value2 = 30111,
        Value3 = 30112, Value4 = 30113, Value5 = 30114, Value6 = 30115,
        Value7 = 30116, Value8 = 30117, Date1 = 30118, ChangedDate = 30119,
        ChangedTime = 30120, OrgUnit1 = 30121, OrgUnit2 = 30122, OrgUnit3 = 30123,
        OrgUnit4 = 30124, OrgUnit5 = 30125, OrgUnit6 = 30126, OrgUnit7 = 30127,
        OrgUnit8 = 30128, OrgUnit9 = 30129, OrgUnit10 = 30130, OrgUnit11 = 30131,
        OrgUnit12 = 30132
    }

    public enum FreeInformation2 : int
    {
        PrimaryKey = 30200, Text1 = 30201, Text2 = 30202, Text3 = 30203,
        Text4 = 30204, EmployeeNo = 30205, OrderNo = 30206, OrderLineNo = 30207,
        ProductNo = 30208, CustomerNo = 30209, Value1 = 30210, Value2 = 30211,
        Value3 = 30212, Value4 = 30213, Value5 = 30214, Value6 = 30215,
        Value7 = 30216, Value8 = 30217, Date1 = 30218, ChangedDate = 30219,
        ChangedTime = 30220, OrgUnit1 = 30221, OrgUnit2 = 30222, OrgUnit3 = 30223,
        OrgUnit4 = 30224, OrgUnit5 = 30225, OrgUnit6 = 30226, OrgUnit7 = 30227,
        OrgUnit8 = 30228, OrgUnit9 = 30229, OrgUnit10 = 30230, OrgUnit11 = 30231,
        OrgUnit12 = 30232
    }

    public enum FreeInformation3 : int
    {
        PrimaryKey = 30300, Text1 = 30301, Text2 = 30302, Text3 = 30303,
        Text4 = 30304, EmployeeNo = 30305, OrderNo = 30306, OrderLineNo = 30307,
        ProductNo = 30308, CustomerNo = 30309, Value1 = 30310, Value2 = 30311,
        Value3 = 30312, Value4 = 30313, Value5 = 30314, Value6 = 30315,
        Value7 = 30316, Value8 = 30317, Date1 = 30318, ChangedDate = 30319,
        ChangedTime = 30320, OrgUnit1 = 30321, OrgUnit2 = 30322, OrgUnit3 = 30323,
        OrgUnit4 = 30324, OrgUnit5 = 30325, OrgUnit6 = 30326, OrgUnit7 = 30327,
        OrgUnit8 = 30328, OrgUnit9 = 30329, OrgUnit10 = 30330, OrgUnit11 = 30331,
        OrgUnit12 = 30332
    }

    public enum OrgUnit1 : int
    {
        OrgUnit1No = 20100, Name = 20101, MainUnit = 20102, CurrencyNo = 20103,
        CustomerNo = 20104, Official = 20105, Contact = 20106, ChangedDate = 20107,
        ChangedTime = 20108, OrgUnit2 = 20112, OrgUnit3 = 20113, OrgUnit4 = 20114,
        OrgUnit5 = 20115, OrgUnit6 = 20116, OrgUnit7 = 20117, OrgUnit8 = 20118,
        OrgUnit9 = 20119, OrgUnit10 = 20120, OrgUnit11 = 20121, OrgUnit12 = 20122,
        Inf1 = 20130, Inf2 = 20131, Inf3 = 20132, Inf4 = 20133,
        Inf5 = 20134, Inf6 = 20135, Group1 = 20140, Group2 = 20141,
        Group3 = 20142, Group4 = 20143, Group5 = 20144, Group6 = 20145
    }

    public enum OrgUnit2 : int
    {
        OrgUnit2No = 20200, Name = 20201, MainUnit = 20202, CurrencyNo = 20203,
        CustomerNo = 20204, Official = 20205, Contact = 20206, ChangedDate = 20207,
        ChangedTime = 20208, OrgUnit1 = 20211, OrgUnit3 = 20213, OrgUnit4 = 20214,
        OrgUnit5 = 20215, OrgUnit6 = 20216, OrgUnit7 = 20217, OrgUnit8 = 20218,
        OrgUnit9 = 20219, OrgUnit10 = 20220, OrgUnit11 = 20221, OrgUnit12 = 20222,
        Inf1 = 20230, Inf2 = 20231, Inf3 = 20232, Inf4 = 20233,
        Inf5 = 20234, Inf6 = 20235, Group1 = 20240, Group2 = 20241,
        Group3 = 20242, Group4 = 20243, Group5 = 20244, Group6 = 20245
    }

    public enum OrgUnit3 : int
    {
        OrgUnit3No = 20300, Name = 20301, MainUnit = 20302, CurrencyNo = 20303,
        CustomerNo = 20304, Official = 20305, Contact = 20306, ChangedDate = 20307,
        ChangedTime = 20308, OrgUnit1 = 20311, OrgUnit2 = 20312, OrgUnit4 = 20314,
        OrgUnit5 = 20315, OrgUnit6 = 20316, OrgUnit7 = 20317, OrgUnit8 = 20318,
        OrgUnit9 = 20319, OrgUnit10 = 20320, OrgUnit11 = 20321, OrgUnit12 = 20322,
        Inf1 = 20330, Inf2 = 20331, Inf3 = 20332, Inf4 = 20333,
        Inf5 = 20334, Inf6 = 20335, Group1 = 20340, Group2 = 20341,
        Group3 = 20342, Group4 = 20343, Group5 = 20344, Group6 = 20345
    }

    public enum OrgUnit4 : int
    {
        OrgUnit4No = 20400, Name = 20401, MainUnit = 20402, CurrencyNo = 20403,
        CustomerNo = 20404, Official = 20405, Contact = 20406, ChangedDate = 20407,
        ChangedTime = 20408, OrgUnit1 = 20411, OrgUnit2 = 20412, OrgUnit3 = 20413,
        OrgUnit5 = 20415, OrgUnit6 = 20416, OrgUnit7 = 20417, OrgUnit8 = 20418,
        OrgUnit9 = 20419, OrgUnit10 = 20420, OrgUnit11 = 20421, OrgUnit12 = 20422,
        Inf1 = 20430, Inf2 = 20431, Inf3 = 20432, Inf4 = 20433,
        Inf5 = 20434, Inf6 = 20435, Group1 = 20440, Group2 = 20441,
        Group3 = 20442, Group4 = 20443, Group5 = 20444, Group6 = 20445
    }

    public enum OrgUnit5 : int
    {
        OrgUnit5No = 20500, Name = 20501, MainUnit = 20502, CurrencyNo = 20503,
        CustomerNo = 20504, Official = 20505, Contact = 20506, ChangedDate = 20507,
        ChangedTime = 20508, OrgUnit1 = 20511, OrgUnit2 = 20512, OrgUnit3 = 20513,
        OrgUnit4 = 20514, OrgUnit6 = 20516, OrgUnit7 = 20517, OrgUnit8 = 20518,
        OrgUnit9 = 20519, OrgUnit10 = 20520, OrgUnit11 = 20521, OrgUnit12 = 20522,
        Inf1 = 20530, Inf2 = 20531, Inf3 = 20532, Inf4 = 20533,
        Inf5 = 20534, Inf6 = 20535, Group1 = 20540, Group2 = 20541,
        Group3 = 20542, Group4 = 20543, Group5 = 20544, Group6 = 20545
    }

    public enum OrgUnit6 : int
    {
        OrgUnit6No = 20600, Name = 20601, MainUnit = 20602, CurrencyNo = 20603,
        CustomerNo = 20604, Official = 20605, Contact = 20606, ChangedDate = 20607,
        ChangedTime = 20608, OrgUnit1 = 20611, OrgUnit2 = 20612, OrgUnit3 = 20613,
        OrgUnit4 = 20614, OrgUnit5 = 20615, OrgUnit7 = 20617, OrgUnit8 = 20618,
        OrgUnit9 = 20619, OrgUnit10 = 20620, OrgUnit11 = 20621, OrgUnit12 = 20622,
        Inf1 = 20630, Inf2 = 20631, Inf3 = 20632, Inf4 = 20633,
        Inf5 = 20634, Inf6 = 20635, Group1 = 20640, Group2 = 20641,
        Group3 = 20642, Group4 = 20643, Group5 = 20644, Group6 = 20645
    }

    public enum OrgUnit7 : int
    {
        OrgUnit7No = 20700, Name = 20701, MainUnit = 20702, CurrencyNo = 20703,
        CustomerNo = 20704, Official = 20705, Contact = 20706, ChangedDate = 20707,
        ChangedTime = 20708, OrgUnit1 = 20711, OrgUnit2 = 20712, OrgUnit3 = 20713,
        OrgUnit4 = 20714, OrgUnit5 = 20715, OrgUnit6 = 20716, OrgUnit8 = 20718,
        OrgUnit9 = 20719, OrgUnit10 = 20720, OrgUnit11 = 20721, OrgUnit12 = 20722,
        Inf1 = 20730, Inf2 = 20731, Inf3 = 20732, Inf4 = 20733,
        Inf5 = 20734, Inf6 = 20735, Group1 = 20740, Group2 = 20741,
        Group3 = 20742, Group4 = 20743, Group5 = 20744, Group6 = 20745
    }

    public enum OrgUnit8 : int
    {
        OrgUnit8No = 20800, Name = 20801, MainUnit = 20802, CurrencyNo = 20803,
        CustomerNo = 20804, Official = 20805, Contact = 20806, ChangedDate = 20807,
        ChangedTime = 20808, OrgUnit1 = 20811, OrgUnit2 = 20812, OrgUnit3 = 20813,
        OrgUnit4 = 20814, OrgUnit5 = 20815, OrgUnit6 = 20816, OrgUnit7 = 20817,
        OrgUnit9 = 20819, OrgUnit10 = 20820, OrgUnit11 = 20821, OrgUnit12 = 20822,
        Inf1 = 20830, Inf2 = 20831, Inf3 = 20832, Inf4 = 20833,
        Inf5 = 20834, Inf6 = 20835, Group1 = 20840, Group2 = 20841,
        Group3 = 20842, Group4 = 20843, Group5 = 20844, Group6 = 20845
    }

    public enum OrgUnit9 : int
    {
        OrgUnit9No = 20900, Name = 20901, MainUnit = 20902, CurrencyNo = 20903,
        CustomerNo = 20904, Official = 20905, Contact = 20906, ChangedDate = 20907,
        ChangedTime = 20908, OrgUnit1 = 20911, OrgUnit2 = 20912, OrgUnit3 = 20913,
        OrgUnit4 = 20914, OrgUnit5 = 20915, OrgUnit6 = 20916, OrgUnit7 = 20917,
        OrgUnit8 = 20918, OrgUnit10 = 20920, OrgUnit11 = 20921, OrgUnit12 = 20922,
        Inf1 = 20930, Inf2 = 20931, Inf3 = 20932, Inf4 = 20933,
        Inf5 = 20934, Inf6 = 20935, Group1 = 20940, Group2 = 20941,
        Group3 = 20942, Group4 = 20943, Group5 = 20944, Group6 = 20945
    }

    public enum OrgUnit10 : int
    {
        OrgUnit10No = 21000, Name = 21001, MainUnit = 21002, CurrencyNo = 21003,
        CustomerNo = 21004, Official = 21005, Contact = 21006, ChangedDate = 21007,
        ChangedTime = 21008, OrgUnit1 = 21011, OrgUnit2 = 21012, OrgUnit3 = 21013,
        OrgUnit4 = 21014, OrgUnit5 = 21015, OrgUnit6 = 21016, OrgUnit7 = 21017,
        OrgUnit8 = 21018, OrgUnit9 = 21019, OrgUnit11 = 21021, OrgUnit12 = 21022,
        Inf1 = 21030, Inf2 = 21031, Inf3 = 21032, Inf4 = 21033,
        Inf5 = 21034, Inf6 = 21035, Group1 = 21040, Group2 = 21041,
        Group3 = 21042, Group4 = 21043, Group5 = 21044, Group6 = 21045
    }

    public enum OrgUnit11 : int
    {
        OrgUnit11No = 21100, Name = 21101, MainUnit = 21102, CurrencyNo = 21103,
        CustomerNo = 21104, Official = 21105, Contact = 21106, ChangedDate = 21107,
        ChangedTime = 21108, OrgUnit1 = 21111, OrgUnit2 = 21112, OrgUnit3 = 21113,
        OrgUnit4 = 21114, OrgUnit5 = 21115, OrgUnit6 = 21116, OrgUnit7 = 21117,
        OrgUnit8 = 21118, OrgUnit9 = 21119, OrgUnit10 = 21120, OrgUnit12 = 21122,
        Inf1 = 21130, Inf2 = 21131, Inf3 = 21132, Inf4 = 21133,
        Inf5 = 21134, Inf6 = 21135, Group1 = 21140, Group2 = 21141,
        Group3 = 21142, Group4 = 21143, Group5 = 21144, Group6 = 21145
    }

    public enum OrgUnit12 : int
    {
        OrgUnit12No = 21200, Name = 21201, MainUnit = 21202, CurrencyNo = 21203,
        CustomerNo = 21204, Official = 21205, Contact = 21206, ChangedDate = 21207,
        ChangedTime = 21208, OrgUnit1 = 21211, OrgUnit2 = 21212, OrgUnit3 = 21213,
        OrgUnit4 = 21214, OrgUnit5 = 21215, OrgUnit6 = 21216, OrgUnit7 = 21217,
        OrgUnit8 = 21218, OrgUnit9 = 21219, OrgUnit10 = 21220, OrgUnit11 = 21221,
        Inf1 = 21230, Inf2 = 21231, Inf3 = 21232, Inf4 = 21233,
        Inf5 = 21234, Inf6 = 21235, Group1 = 21240, Group2 = 21241,
        Group3 = 21242, Group4 = 21243, Group5 = 21244, Group6 = 21245
    }

    public enum VATCode : int
    {
        VATRate = 612
    }
}

namespace Visma.BusinessModel.Fk
{
    // Relation numbers (foreign keys), followed by Projection.AddColumn(relation, column).
    public enum CommonAccount : int
    {
        VATCode = 12
    }

    public enum GeneralLedgerTransaction : int
    {
        OrgUnit1 = 261, OrgUnit2 = 262, OrgUnit3 = 263, OrgUnit4 = 264,
        OrgUnit5 = 265, OrgUnit6 = 266, OrgUnit7 = 267, OrgUnit8 = 268,
        OrgUnit9 = 269, OrgUnit10 = 270, OrgUnit11 = 271, OrgUnit12 = 272
    }

    public enum UpdatedVoucher : int
    {
        Supplier = 830, Employee = 831, DebitAccount = 832, CreditAccount = 833,
        OrgUnit1 = 841, OrgUnit2 = 842, OrgUnit3 = 843, OrgUnit4 = 844,
        OrgUnit5 = 845, OrgUnit6 = 846, OrgUnit7 = 847, OrgUnit8 = 848,
        OrgUnit9 = 849, OrgUnit10 = 850, OrgUnit11 = 851, OrgUnit12 = 852
    }
}

namespace Visma.BusinessModel.Meta
{
    using System;
    using System.Collections.Generic;

    public enum DataType { Byte, Short, Int, Fixed, Decimal, Text, Image }

    public class Model
    {
        internal readonly Dictionary<long, Column> Columns = new Dictionary<long, Column>();
        internal readonly Dictionary<long, long[]> Relations = new Dictionary<long, long[]>(); // relation -> { from column, to column }

        public Dictionary<long, Table> TableDictionary { get; } = new Dictionary<long, Table>();
    }

    public class Table
    {
        internal long No;
        internal string Name;
        internal long[] Key, Stamp, Parent; // key columns; changed date and time columns; { child column, parent column }
        public Dictionary<long, Column> ColumnDictionary { get; } = new Dictionary<long, Column>();
    }

    public class Column
    {
        internal long No;
        internal string Name;
        internal Table Table;
        public Domain Domain { get; internal set; }
    }

    public class Domain
    {
        public DataType DataType { get; internal set; }
        public int Length { get; internal set; }
    }

    public class ModelException : Exception
    {
        public ModelException(string message) : base(message) { }
    }
}
