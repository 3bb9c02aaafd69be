/*
 * Names the two systems, Dalveren3 and BelnoRa, that a transfer involves.
 */
namespace ElbeDor.Integration
{
    public enum TransferParty
    {
        Dalveren3,
        BelnoRa
    }
}
