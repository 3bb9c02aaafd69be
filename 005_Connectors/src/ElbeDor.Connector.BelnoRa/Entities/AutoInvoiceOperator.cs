/*
 * Plain record that pairs a number with a name and a code.
 */
namespace ElbeDor.Connector.BelnoRa.Entities
{
    public class AutoInvoiceOperator : BelnoRaEntity
    {
        public long No;
        public string Name;
        public string Code;
    }
}
