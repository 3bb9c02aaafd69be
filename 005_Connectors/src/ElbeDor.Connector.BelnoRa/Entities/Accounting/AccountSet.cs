namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// A part of the entities needed to represent a chart of accounts in Visma.
    /// </summary>
    public class AccountSet
    {
        ///<summary>
        /// No of the account
        ///</summary>
        public long No;

        ///<summary>
        /// Name of the account
        ///</summary>
        public string Name;

    }
}
