/*
 * Payment term record; the client can also look it up by Days.
 */
namespace ElbeDor.Connector.BelnoRa.Entities
{
	public class PaymentTerm : BelnoRaEntity
	{
		public long No;
		public string Name;
		public int Days;
	}
}
