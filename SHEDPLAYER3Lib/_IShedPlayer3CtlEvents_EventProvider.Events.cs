using System;
using System.Threading;

namespace SHEDPLAYER3Lib
{
	internal sealed partial class _IShedPlayer3CtlEvents_EventProvider
	{
		event _IShedPlayer3CtlEvents_TrimChangedEventHandler _IShedPlayer3CtlEvents_Event.TrimChanged
		{
			add { add_TrimChanged( value ); }
			remove { remove_TrimChanged( value ); }
		}

		event _IShedPlayer3CtlEvents_InfoClickedEventHandler _IShedPlayer3CtlEvents_Event.InfoClicked
		{
			add { add_InfoClicked( value ); }
			remove { remove_InfoClicked( value ); }
		}

		// Unadvises every sink still connected and releases the connection point. Errors are
		// swallowed, as this also runs while the control is being torn down.
		public void Finalize()
		{
			Monitor.Enter( this );
			try
			{
				if( m_ConnectionPoint != null )
				{
					for( int i = 0; i < m_aEventSinkHelpers.Count; i++ )
					{
						_IShedPlayer3CtlEvents_SinkHelper eventSink = (_IShedPlayer3CtlEvents_SinkHelper) m_aEventSinkHelpers[i];
						m_ConnectionPoint.Unadvise( eventSink.m_dwCookie );
					}
					System.Runtime.InteropServices.Marshal.ReleaseComObject( m_ConnectionPoint );
				}
			}
			catch( Exception )
			{
			}
			finally
			{
				Monitor.Exit( this );
			}
		}
	}
}
