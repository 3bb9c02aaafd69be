/*
 * Names the two integration systems, with explicit numeric values 0 and 1.
 */
namespace ElbeDor.Integration
{
    public enum TransferParty
    {
        Dalveren3 = 0,
        VismaGlobal = 1
    }
}
