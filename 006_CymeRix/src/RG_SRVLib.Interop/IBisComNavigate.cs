/*
 * Declares the COM navigation interface of a Global business component, extending IBisComReport,
 * with each method bound to a fixed dispatch ID. Its members cover a record cycle: establish and
 * bind data, set a filter or order, fetch records, read, set or update fields by numeric object
 * ID, then add, save or delete. The client's calls such as EstablishData, SetFilterRequeryStr,
 * FetchFirst and UpdateStr mirror these names. Most methods return an int status, and strings
 * cross the boundary as BSTRs.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RG_SRVLib.Interop
{
	/// <summary>
	/// ComImport with TypeIdentifier marks this as an embedded interop type, which the runtime
	/// treats as equivalent to other declarations with the same GUID.
	/// </summary>
	[Guid("A3EA13A6-CD10-11D0-B3BB-00609790FF16")]
	[ComImport]
	[TypeIdentifier]
	public interface IBisComNavigate : IBisComReport
	{
		/// <summary>
		/// InternalCall with no body means each call is routed to the COM object, and DispId fixes
		/// the dispatch member it maps to.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050113)]
		int bcEstablishData();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050114)]
		int bcBindData();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050116)]
		int bcGetID();

		/// <summary>
		/// iObjectID is a column object ID of the same kind the client passes to UpdateStr, such as
		/// 4149.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050121)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string bcGetStr([In] int iObjectID);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050122)]
		int bcGetInt([In] int iObjectID);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050123)]
		double bcGetDouble([In] int iObjectID);

		/// <summary>
		/// The Set methods return nothing, while the Update methods below return an int status.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050135)]
		void bcSetInt([In] int iObjectID, [In] int iValue);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050136)]
		void bcSetValueFromStr([In] int iObjectID, [In] [MarshalAs(UnmanagedType.BStr)] string bstrValue);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050137)]
		void bcSetDouble([In] int iObjectID, [In] double dValue);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050138)]
		int bcUpdateInt([In] int iObjectID, [In] int iValue);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050139)]
		int bcUpdateDouble([In] int iObjectID, [In] double dValue);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050140)]
		int bcUpdateStr([In] int iObjectID, [In] [MarshalAs(UnmanagedType.BStr)] string bstrValue);

		/// <summary>
		/// The date is passed by reference, unlike the int, double and string updates.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050141)]
		int bcUpdateDate([In] int iObjectID, [In] ref DateTime pdate);

		/// <summary>
		/// Returns the component's error code and text through out parameters instead of a return
		/// value.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050168)]
		void bcGetErrorCode(out int piErrorCode, [MarshalAs(UnmanagedType.BStr)]out string bstrText);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050173)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string bcGetMessageText([In] int iMessageID);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050174)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string bcGetObjectName([In] int iObjectID);

		/// <summary>
		/// The client uses this to turn an object ID into the column name that it writes into
		/// filter strings.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050175)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string bcGetTableObjectName([In] int iObjectID);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050176)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string bcGetTableName([In] int iTableID);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050226)]
		DateTime bcGetTimeStamp([In] int iObjectID);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1050227)]
		void bcSetTimeStamp([In] int iObjectID, [In] DateTime dValue);

		/// <summary>
		/// UnmanagedType.Struct marshals each object as a VARIANT, so both ID lists travel as
		/// VARIANT arrays passed by reference.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051137)]
		void bcAddMoreColumns([In] [MarshalAs(UnmanagedType.Struct)] ref object varrObjectIDs, [In] [MarshalAs(UnmanagedType.Struct)] ref object varrBindIDs);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051141)]
		int bcAddNew();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051143)]
		int bcDeleteEqual();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051144)]
		void bcInitData();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051146)]
		int bcIncrementPrimaryKey();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051148)]
		int bcSaveRecord();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051150)]
		int bcNewRecord();

		/// <summary>
		/// The flag is an int rather than a bool, matching the COM signature.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051154)]
		int bcFetchFirst([In] int fEdit);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051155)]
		int bcFetchNext([In] int fEdit);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051172)]
		void bcSetOrderStr([In] [MarshalAs(UnmanagedType.BStr)] string bstrOrder);

		/// <summary>
		/// Takes the full filter expression as text, for example " &lt;column&gt; = 12" as built by
		/// the client.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051174)]
		int bcSetFilterRequeryStr([In] [MarshalAs(UnmanagedType.BStr)] string bstrOrder);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051175)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string bcGetFilterStr();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051189)]
		int bcSetDefaultValuesActive([In] int fValue);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051193)]
		int bcGetNoteTableID();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051195)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string bcGetNoteKeyStr();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1051205)]
		int bcSetInitialValues();
	}
}
