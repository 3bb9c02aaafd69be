/*
 * Product record keyed by a string number, with unit, price, cost, category and sync flag.
 */
namespace ElbeDor.Connector.BelnoRa.Entities
{
	public class Product : BelnoRaEntity
	{
		public string No;

		public string Name;

		public long UnitNo;

		public decimal UnitPrice;

		public decimal UnitCost;

		public long ProductCategoryNo;

		public string Guid;

		public bool SyncToDalveren;
	}
}
