/*
 * Declares the COM order-entry interface, extending IBisComNavigateMulti, which adds line-level
 * operations (validate, change, delete and count lines) and whole-order operations (start a new
 * order, fetch an existing one, cancel it, and save or cancel and finish). Most methods return an
 * int status.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RG_SRVLib.Interop
{
	[Guid("37A791B0-E878-11D0-81F8-00001700404F")]
	[ComImport]
	[TypeIdentifier]
	public interface IBisComOrderEntry : IBisComNavigateMulti
	{
		/// <summary>
		/// Uses the same dispatch ID as bcGetInt on IBisComNavigate, so dispatch calls reach the
		/// same member; in C# this declaration hides any same-named member inherited through the
		/// base interface.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050122)]
		int bcGetInt([In] int iObjectID);

		/// <summary>
		/// Reports field object IDs, their statuses and their texts as three separate VARIANT
		/// outputs.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050217)]
		int bcGetStatusRequieredFields(
			[MarshalAs(UnmanagedType.Struct)] out object pvarrObjectIDs,
			[MarshalAs(UnmanagedType.Struct)] out object pvarrStatusForField,
			[MarshalAs(UnmanagedType.Struct)] out object pvarrStatusText);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051400)]
		int bcDeleteLine([In] int iLineNo);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051402)]
		int bcGetNoOfLines();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051415)]
		int bcValidateLine();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051418)]
		int bcChangeLine([In] int iLineNo);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051419)]
		int bcSaveAndFinish();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051420)]
		int bcCancelAndFinish();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(3152406)]
		int bcCancelOrder();

		/// <summary>
		/// The order number is passed as a BSTR, which is also how bcFetchExistingOrder takes it.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(3152408)]
		int bcInitNewOrder([In] [MarshalAs(UnmanagedType.BStr)] string bstrOrderNo);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(3152409)]
		int bcFetchExistingOrder([In] [MarshalAs(UnmanagedType.BStr)] string bstrOrderNo);
	}
}
