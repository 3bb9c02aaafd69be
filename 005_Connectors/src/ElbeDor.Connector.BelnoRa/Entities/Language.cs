/*
 * Language record holding a numeric number and a name.
 */
namespace ElbeDor.Connector.BelnoRa.Entities
{
	public class Language : BelnoRaEntity
	{
		public long No;
		public string Name;
	}
}
