namespace ElbeDor.Integrations.Configurations.BelnoRa.Models
{
    /// <summary>
    /// Maps a Dalveren language (IETF language tag) to a BelnoRa language number.
    /// </summary>
    public class LanguageMapping
    {
        public string Dalveren { get; set; }
        public string BelnoRa { get; set; }
    }
}
