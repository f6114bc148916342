/*
 * Declares the .NET interop view of a COM control. It has a dual interface with a fill color, a
 * Playable flag and movie playlist methods, and a dispatch-only source interface that raises
 * TrimChanged and InfoClicked. A creatable class implements both interfaces. The ShedPlayer3Ctl
 * interface carries the CoClass attribute, so C# code can write new ShedPlayer3Ctl() and get a
 * ShedPlayer3CtlClass instance. COM callbacks arrive at a sink helper, which forwards them to
 * whichever delegate is set, and .NET subscribers reach the events through the event interface and
 * the provider type it names.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SHEDPLAYER3Lib
{
	/// <summary>Handler class for _IShedPlayer3CtlEvents events</summary>
	[TypeLibType(TypeLibTypeFlags.FHidden), ClassInterface(ClassInterfaceType.None)]
	public sealed class _IShedPlayer3CtlEvents_SinkHelper : _IShedPlayer3CtlEvents
	{
		/// <summary>
		/// Set by whoever connects this sink; while it is null, the matching COM callback does
		/// nothing.
		/// </summary>
		public _IShedPlayer3CtlEvents_TrimChangedEventHandler m_TrimChangedDelegate;
		public _IShedPlayer3CtlEvents_InfoClickedEventHandler m_InfoClickedDelegate;
		/// <summary>
		/// Connection cookie, 0 until it is assigned; in the connection point pattern this value
		/// identifies the sink when it is disconnected from the source.
		/// </summary>
		public int m_dwCookie;

		/// <summary>
		/// The COM object calls this through the source interface; the null check keeps an event
		/// with no handler from throwing.
		/// </summary>
		public void TrimChanged()
		{
			if (m_TrimChangedDelegate != null)
				m_TrimChangedDelegate();
		}

		public void InfoClicked()
		{
			if (m_InfoClickedDelegate != null)
				m_InfoClickedDelegate();
		}

		/// <summary>
		/// Internal, so only code in this assembly can create sinks; each one starts with no cookie
		/// and no handlers.
		/// </summary>
		internal _IShedPlayer3CtlEvents_SinkHelper() {
			m_dwCookie = 0;
			m_TrimChangedDelegate = null;
			m_InfoClickedDelegate = null;
		}
	}

	[ComImport, Guid("DF5D0137-4BB9-4915-A8B9-82E1CC1D4777"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
	public interface IShedPlayer3Ctl
	{
		/// <summary>
		/// -510 is a stock dispatch id, so hosts see this as the standard fill color property.
		/// </summary>
		[DispId(-510)]
		uint FillColor { [MethodImpl(MethodImplOptions.InternalCall), DispId(-510)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(-510)] [param: In] set; }
		[DispId(1)]
		sbyte Playable { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] [param: In] set; }
		[MethodImpl(MethodImplOptions.InternalCall), DispId(10)]
		int addMovie([In, MarshalAs(UnmanagedType.BStr)] string movieFile);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(11)]
		void showMovie([In] int playlistID);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(12)]
		void removeMovie([In] int playlistID);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(13)]
		void getTrimPoints([In] int playlistID, out double pStart, out double pEnd);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(14)]
		void doKeyPress([In] int WParam, [In] int LParam);
	}

	/// <summary>
	/// The source interface name is null-terminated, as this attribute's list format requires, and
	/// it marks the interface the class raises events through.
	/// </summary>
	[Guid("A817E7A2-43FA-11D0-9E44-00AA00B6770A"), ComSourceInterfaces("SHEDPLAYER3Lib._IShedPlayer3CtlEvents\x0\x0"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None), ComImport]
	public class ShedPlayer3CtlClass : IShedPlayer3Ctl, ShedPlayer3Ctl, _IShedPlayer3CtlEvents_Event
	{
		[DispId(-510)]
		public virtual extern uint FillColor { [MethodImpl(MethodImplOptions.InternalCall), DispId(-510)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(-510)] [param: In] set; }
		[DispId(1)]
		public virtual extern sbyte Playable { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] [param: In] set; }
		public virtual extern event _IShedPlayer3CtlEvents_TrimChangedEventHandler TrimChanged;
		public virtual extern event _IShedPlayer3CtlEvents_InfoClickedEventHandler InfoClicked;
		[MethodImpl(MethodImplOptions.InternalCall), DispId(10)]
		public virtual extern int addMovie([In, MarshalAs(UnmanagedType.BStr)] string movieFile);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(11)]
		public virtual extern void showMovie([In] int playlistID);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(12)]
		public virtual extern void removeMovie([In] int playlistID);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(13)]
		public virtual extern void getTrimPoints([In] int playlistID, out double pStart, out double pEnd);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(14)]
		public virtual extern void doKeyPress([In] int WParam, [In] int LParam);
	}

	[ComImport, TypeLibType(TypeLibTypeFlags.FDispatchable), Guid("0EB43723-6D87-49F2-9CFD-2C8768CD8890"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface _IShedPlayer3CtlEvents
	{
		/// <summary>
		/// PreserveSig keeps these callbacks exactly as declared, with no HRESULT translation.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(1)]
		void TrimChanged();
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(2)]
		void InfoClicked();
	}


	/// <summary>
	/// Shares the GUID of IShedPlayer3Ctl; the CoClass attribute lets new on this interface create
	/// ShedPlayer3CtlClass.
	/// </summary>
	[ComImport, Guid("DF5D0137-4BB9-4915-A8B9-82E1CC1D4777"), CoClass(typeof(ShedPlayer3CtlClass))]
	public interface ShedPlayer3Ctl : IShedPlayer3Ctl, _IShedPlayer3CtlEvents_Event
	{
	}

	/// <summary>
	/// ComEventInterface ties these .NET events to the COM source interface and names the provider
	/// type that handles subscribing and unsubscribing.
	/// </summary>
	[ComEventInterface(typeof(_IShedPlayer3CtlEvents), typeof(_IShedPlayer3CtlEvents_EventProvider)), TypeLibType(TypeLibTypeFlags.FHidden), ComVisible(false)]
	public interface _IShedPlayer3CtlEvents_Event
	{
		event _IShedPlayer3CtlEvents_TrimChangedEventHandler TrimChanged;
		event _IShedPlayer3CtlEvents_InfoClickedEventHandler InfoClicked;
	}

	/// <summary>
	/// Both handlers take no arguments, which matches the parameterless COM callbacks they stand
	/// for.
	/// </summary>
	[ComVisible(false)]
	public delegate void _IShedPlayer3CtlEvents_TrimChangedEventHandler();
	[ComVisible(false)]
	public delegate void _IShedPlayer3CtlEvents_InfoClickedEventHandler();
}
