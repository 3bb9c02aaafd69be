/*
 * Plain data record of nullable public fields, so a field left null can be told apart from zero.
 */
using System;

namespace ElbeDor.Connector.VismaGlobal.Entities
{
    public class ArtType
    {
        public int? ArtTypeNo;
        public string Name;
        public string UtilityBits;
        public DateTime? LastUpdate;
        public int? LastUpdatedBy;
        public DateTime? Created;
        public int? CreatedBy;
        public string DalverenGUID;
    }
}
