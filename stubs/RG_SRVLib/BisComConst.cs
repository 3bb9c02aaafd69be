// Stands in for Visma Global's COM type library (RG_SRVLib): declaration only of BisComConst, which the
// connector imports (using static) but of which it names no constant. No implementation.
namespace RG_SRVLib.Interop
{
	public static class BisComConst
	{
	}
}
