/*
 * Holds one project row as public fields with no behaviour. It includes links to a department, a
 * customer, an employee and a main project as nullable numbers. Its estimates and flags are also
 * nullable, so absent values stay null.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class Project
    {
        public int? ProjectNo;
        public string Name;
        public DateTime? StartTime;
        public DateTime? StopTime;
        public int? DepNo;
        public int? CustomerNo;
        public int? ProductNo;
        public int? PMEmployeeNo;
        public int? ProjectCategoryNo;
        public int? ProjectType;
        public int? MainProjectNo;
        public int? Status;
        /// <summary>
        /// Estimates and percentages are Double?, so null means not set, and stored values may
        /// carry binary rounding.
        /// </summary>
        public Double? CostEstimate;
        public Double? IncomeEstimate;
        public Double? MarkupPercent;
        public Double? HourEstimate;
        public Int16? TransRegAccess;
        public Int16? IsMainProjectYesNo;
        public Int16? InvoiceableYesNo;
        public Int16? ProjectApprovalYesNo;
        public Int16? TransferNewYearYesNo;
        public Int16? InActiveYesNo;
        public DateTime? LastUpdate;
        public String UtilityBits;
        public int? LastUpdatedBy;
        public DateTime? Created;
        public int? CreatedBy;
        public int? InvoiceGroupingMode;
        public Double? OfficeExpensesPercent;
        /// <summary>
        /// These flags are int?, while the earlier YesNo fields are Int16?, so code handling both
        /// kinds must not assume one numeric type.
        /// </summary>
        public int? UseInvoicePlanYesNo;
        public int? TransferInvPlanSumsYesNo;
        public int? ContactNo;
        public int? UseOfficeExpensesYesNo;
        public int? TimeIncludeExtCommentAsTextLineYesNo;
        public string DalverenGUID;
    }
}
