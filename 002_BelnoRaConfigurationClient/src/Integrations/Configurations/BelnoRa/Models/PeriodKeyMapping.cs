namespace ElbeDor.Integrations.Configurations.BelnoRa.Models
{
    /// <summary>
    /// Maps a Dalveren recurrence frequency to a BelnoRa period key number.
    /// </summary>
    public class PeriodKeyMapping
    {
        public string FrequencyInDalveren { get; set; }
        public string PeriodKeyNoInBelnoRa { get; set; }
    }
}
