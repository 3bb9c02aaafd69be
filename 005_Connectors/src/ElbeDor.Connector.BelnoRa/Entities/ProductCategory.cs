/*
 * Product category record holding a numeric number and a name.
 */
namespace ElbeDor.Connector.BelnoRa.Entities
{
	public class ProductCategory : BelnoRaEntity
	{
		public long No;
		public string Name;
	}
}
