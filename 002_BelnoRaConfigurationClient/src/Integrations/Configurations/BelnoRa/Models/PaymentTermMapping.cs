namespace ElbeDor.Integrations.Configurations.BelnoRa.Models
{
    /// <summary>
    /// A BelnoRa payment term to use in the integration.
    /// </summary>
    public class PaymentTermMapping
    {
        public string PaymentTermPrimaryKeyInBelnoRa { get; set; }
    }
}
