// Stands in for Visma Global's COM type library (RG_SRVLib): declaration only of the server component
// the connector names, with the members it calls. No implementation: Visma Global is not run here
// (COM activation by CLSID does not exist under Mono). The interface ids of the real library are not
// known here, so this declaration carries no [ComImport]/[Guid]/[TypeIdentifier].
using System;

namespace RG_SRVLib.Interop
{
	public interface GlobalServerComponent
	{
		IBisComNavigate this[int iComponentID] { get; }

		void bcChangeServerLanguage(int iLanguageNo);

		int bcLogon(string bstrDataConnection, string bstrUserName, string bstrPassword, string bstrLicenceKey);

		void bcGetLogonError(out int piAORet, out int piDaysLeft, out string pbstrAdditionalInfo);

		void bcCloseDatabase(int iFlags);

		void bcGetServerConfig(out string pbstrEnvironment, out string pbstrComponentPath);
	}
}
