/*
 * Holds one employee row as public fields. Numbers and dates are nullable, so absent values stay
 * null. The only behaviour is IsActive, which turns the numeric InActiveYesNo flag into a bool in
 * both directions.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class Employee
    {
        public int? EmployeeNo;
        public string Name;
        public string Titel;
        public int? DepNo;
        public String InternalTelephone;
        public String MobileTelephone;
        public int? CountryNo;
        public String PostOffice;
        public String PostCode;
        public String Address1;
        public int? CommissionNo;
        public String Telefax;
        public String PrivateTelephone;
        public DateTime? HireDate;
        public int? ReportsTo;
        public String NameReportsTo;
        public Int16? InActiveYesNo;
        public String BankAccount;
        public String PostAccount;
        public String InternalEmailAddress;
        public String PrivateEmailAddress;
        public int? ProjectNo;
        public int? ProductNo;
        public String Address3;
        public String Address2;
        public DateTime? LastUpdate;
        public string NickName;
        public string BusyReason;
        public Int16? BusyStatus;
        public DateTime? EndedDate;
        public Int16? Sex;
        public String Bleeper;
        public String PersonalWWWAddress;
        public int? UserNo;
        public String Birthday;
        public String MiddleName;
        public String FamilyName;
        public String ParentFamilyName;
        public String ParentName;
        public int? LastUpdatedBy;
        public DateTime? Created;
        public int? CreatedBy;
        public int? EbusinessType;
        public String Password;
        public int? PLUser;
        public int? TSApproverEmployeeNo;
        public Int16? DeviationControlYesNo;
        public Int16? SubstManagerYesNo;
        public int? EmployeeCatNo;
        public Double? TimeCostPrice;
        public Double? TimeSalesPrice;
        public Double? WorkingHours;
        public Int16? AllowTimeSheetRegAllUsers;
        public int? UseWagesortYesNo;
        public int? TimeWgSrtNo;
        public int? DeputyNo;
        public Double? MaxAttestationAmount;
        public int? SuperiorNo;
        public String BizWebUser;
        public String BizWebPassword;
        public string DalverenGUID;

        /// <summary>
        /// When read, a null flag counts as 0, so an employee with no flag counts as active. Any
        /// nonzero value, not only 1, counts as inactive; for example, InActiveYesNo = 2 gives
        /// false. Setting this property always writes 0 or 1, so afterwards the flag is never null.
        /// </summary>
        public bool IsActive
        {
            get { return (InActiveYesNo ?? 0) == 0; }
            // The conditional gives an int, so it is cast to Int16 before being stored in the
            // Int16? field.
            set { InActiveYesNo = (Int16) (value ? 0 : 1); }
        }
    }
}
