namespace ElbeDor.Connector.BelnoRa.Entities
{
    /// <summary>
    /// A part of the entities needed to represent a chart of accounts in Visma.
    /// </summary>
    public class PeriodKey : BelnoRaEntity
    {
        /// <summary>
        /// Accounting record number.
        /// </summary>
        public long KeyNo;

        /// <summary>
        /// Number of periods. We will usually use 1
        /// </summary>
        public long NoOfPeriods;

        /// <summary>
        /// Description
        /// </summary>
        public string Description;

        /// <summary>
        /// Debit account number
        /// </summary>
        public long DebitAccountNo;

        /// <summary>
        /// Credit account number
        /// </summary>
        public long CreditAccountNo;

        /// <summary>
        /// Time to start.
        /// </summary>
        public long TimeToStart;
    }
}
