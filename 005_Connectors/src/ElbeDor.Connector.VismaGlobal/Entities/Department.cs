/*
 * Holds one department row as public fields. Numbers and dates are nullable, so values that are
 * absent stay null.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class Department
    {
        public int? DepNo;
        public string Name;
        public DateTime? StartTime;
        public DateTime? StopTime;
        public Int16? TransferNewYearYesNo;
        public Int16? InActiveYesNo;
        public DateTime? LastUpdate;
        public String UtilityBits;
        public int? LastUpdatedBy;
        public DateTime? Created;
        public int? CreatedBy;
        public int? RespEmployeeNo;
        public string DalverenGUID;
    }
}
