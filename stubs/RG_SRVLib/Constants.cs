// Stands in for Visma Global's COM type library (RG_SRVLib): declarations only of the field, table and
// component numbers the connector names. Where the connector itself uses the same number as a literal
// (DebLTransaction fields and table 137; components 107, 280 and 187), that number is given; the others are
// not known on this machine and are declared as -1, which is no Visma Global number. No implementation.
namespace RG_SRVLib
{
	public static class FieldConstants
	{
		public const int DEBL_TRANS_CREATEDDATE = 4793;
		public const int DEBL_TRANS_LASTUPDATE = 4795;
		public const int DEBL_TRANS_VOUCHERNO = 1504;
		public const int DEBL_TRANS_VTNO = 1500;
		public const int DEP_CREATEDBY = -1;
		public const int DEP_CREATEDDATE = -1;
		public const int DEP_INACTIVEYESNO = -1;
		public const int DEP_LASTUPDATE = -1;
		public const int DEP_LASTUPDATEDBY = -1;
		public const int DEP_NAME = -1;
		public const int DEP_NO = -1;
		public const int DEP_RESPEMPLOYEENO = -1;
		public const int DEP_SEVERAGUID = -1;
		public const int DEP_STARTTIME = -1;
		public const int DEP_STOPTIME = -1;
		public const int DEP_TRANSFERNY = -1;
		public const int DEP_UTILITYBITS = -1;
		public const int EMPLOYEE_NO = -1;
		public const int EMP_ADDRESS = -1;
		public const int EMP_ADDRESS2 = -1;
		public const int EMP_ADDRESS3 = -1;
		public const int EMP_BANKACCOUNT = -1;
		public const int EMP_BIRTHDAY = -1;
		public const int EMP_BIZWEBPASSWORD = -1;
		public const int EMP_BIZWEBUSER = -1;
		public const int EMP_BLEEPER = -1;
		public const int EMP_BUSYREASON = -1;
		public const int EMP_BUSYSTATUS = -1;
		public const int EMP_CREATEDBY = -1;
		public const int EMP_CREATEDDATE = -1;
		public const int EMP_DEPUTY = -1;
		public const int EMP_DEVIATIONCONTROL = -1;
		public const int EMP_EBUSINESSTYPE = -1;
		public const int EMP_EMAILADDRESS1 = -1;
		public const int EMP_EMAILADDRESS2 = -1;
		public const int EMP_EMPCATNO = -1;
		public const int EMP_ENDEDDATE = -1;
		public const int EMP_FAMILY_NAME = -1;
		public const int EMP_GSM = -1;
		public const int EMP_HIREDATE = -1;
		public const int EMP_INACTIVEYESNO = -1;
		public const int EMP_LASTUPDATE = -1;
		public const int EMP_LASTUPDATEDBY = -1;
		public const int EMP_MAXATTESTAMOUNT = -1;
		public const int EMP_MIDDLE_NAME = -1;
		public const int EMP_NAME = -1;
		public const int EMP_NICKNAME = -1;
		public const int EMP_PARENTFAMILYNAME = -1;
		public const int EMP_PARENTNAME = -1;
		public const int EMP_PASSWORD = -1;
		public const int EMP_PERSONALWWWADDE = -1;
		public const int EMP_PLUSER = -1;
		public const int EMP_POSTACCOUNT = -1;
		public const int EMP_POSTCODE = -1;
		public const int EMP_POSTOFFICE = -1;
		public const int EMP_REPORTSTO = -1;
		public const int EMP_REPORTSTONAME = -1;
		public const int EMP_SEVERAGUID = -1;
		public const int EMP_SEX = -1;
		public const int EMP_SUBSTMANAGER = -1;
		public const int EMP_SUPERIOR = -1;
		public const int EMP_TELEFAX = -1;
		public const int EMP_TELEPHONE1 = -1;
		public const int EMP_TELEPHONE2 = -1;
		public const int EMP_TIMECOSTPRICE = -1;
		public const int EMP_TIMESALESPRICE = -1;
		public const int EMP_TIMEWGSRT = -1;
		public const int EMP_TITEL = -1;
		public const int EMP_TSAPPROVER = -1;
		public const int EMP_TSRALLDEP = -1;
		public const int EMP_USEWAGESORT = -1;
		public const int EMP_WORKINGHOURS = -1;
		public const int INVOICES_CUSTOMERNO = -1;
		public const int INVOICE_SEVERAORDREF = -1;
	}

	public static class TableConstants
	{
		public const int DEBL_TRANS = 137;
		public const int DEPARTMENT = -1;
		public const int EMPLOYEE = -1;
		public const int INVOICES = -1;
	}

	public static class ObjectNo
	{
		public const int Article = 107;
		public const int ArtUnit = 280;
		public const int TaxClassRate = 187;
		public const int WorkUnit = -1;
	}
}
