// Stands in for Visma Global's COM type library (RG_SRVLib): declaration only of IBisComNavigateMulti, the
// base of IBisComOrderEntry; the connector uses none of its own members. No implementation.
namespace RG_SRVLib.Interop
{
	public interface IBisComNavigateMulti
	{
	}
}
