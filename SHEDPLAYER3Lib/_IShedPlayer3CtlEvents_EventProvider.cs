using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Runtime.InteropServices.ComTypes;

namespace SHEDPLAYER3Lib 
{
	// Handles setting and removing event handlers on a connectable object.
	// Takes an object to connect to, and figures out the connection point
	// and event interfaces for that object automatically.
	internal sealed partial class _IShedPlayer3CtlEvents_EventProvider : _IShedPlayer3CtlEvents_Event, IDisposable
	{
		private IConnectionPointContainer m_ConnectionPointContainer;
		private ArrayList m_aEventSinkHelpers;
		private IConnectionPoint m_ConnectionPoint;
		private void Init()
		{
			// This is the ID of the event interface that FindConnectionPoint matches against the
			// container's connection points.
			Guid eventInterface = typeof(_IShedPlayer3CtlEvents).GUID;

			m_ConnectionPointContainer.FindConnectionPoint( ref eventInterface, out m_ConnectionPoint );
			m_aEventSinkHelpers = new System.Collections.ArrayList();
		}
		public void add_TrimChanged( _IShedPlayer3CtlEvents_TrimChangedEventHandler handler )
		{
			lock( this )
			{
				// Each handler gets its own sink and cookie, even when the same handler is added
				// again.
				_IShedPlayer3CtlEvents_SinkHelper eventSink = new _IShedPlayer3CtlEvents_SinkHelper();
				int eventCookie = 0;

				// If this is the first event handler being hooked up, we need to do some initialization first
				if( m_ConnectionPoint == null )
					Init();
				
				// Connect the caller's handler and save it in our list so we can disconnect it later
				m_ConnectionPoint.Advise( eventSink, out eventCookie );
				// The cookie from Advise is the key Unadvise needs later to disconnect this sink.
				eventSink.m_dwCookie = eventCookie;
				eventSink.m_TrimChangedDelegate = handler;
				m_aEventSinkHelpers.Add( eventSink );
			}
		}

		public void remove_TrimChanged( _IShedPlayer3CtlEvents_TrimChangedEventHandler handler )
		{
			lock( this )
			{
				int i;
				int nCount;

				if( m_aEventSinkHelpers != null )
				{
					// The count is read before RemoveAt, so nCount == 1 below means the list has
					// just become empty. The loop breaks right after the removal, so the stale
					// count never indexes the list.
					nCount = m_aEventSinkHelpers.Count;

					for( i = 0; i < nCount; i++ )
					{
						_IShedPlayer3CtlEvents_SinkHelper eventSink = (_IShedPlayer3CtlEvents_SinkHelper) m_aEventSinkHelpers[i];

						// Only the first matching sink is removed, so a handler added twice needs
						// two removes.
						if( eventSink.m_TrimChangedDelegate != null && eventSink.m_TrimChangedDelegate.Equals( handler ) )
						{
							// Remove the handler from our list and unadvise it on the connection point
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise( eventSink.m_dwCookie );

							// If there are no more handlers in the list, release the connection point
							if( nCount == 1 )
							{
								// Releasing and nulling the connection point makes the next add
								// call Init again, which looks it up afresh and starts a new list.
								System.Runtime.InteropServices.Marshal.ReleaseComObject( m_ConnectionPoint );
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}

							break;
						}
					}
				}
			}
		}
		public void add_InfoClicked( _IShedPlayer3CtlEvents_InfoClickedEventHandler handler )
		{
			lock( this )
			{
				_IShedPlayer3CtlEvents_SinkHelper eventSink = new _IShedPlayer3CtlEvents_SinkHelper();
				int eventCookie = 0;

				// If this is the first event handler being hooked up, we need to do some initialization first
				if( m_ConnectionPoint == null )
					Init();
				
				// Connect the caller's handler and save it in our list so we can disconnect it later
				m_ConnectionPoint.Advise( eventSink, out eventCookie );
				eventSink.m_dwCookie = eventCookie;
				eventSink.m_InfoClickedDelegate = handler;
				m_aEventSinkHelpers.Add( eventSink );
			}
		}

		public void remove_InfoClicked( _IShedPlayer3CtlEvents_InfoClickedEventHandler handler )
		{
			lock( this )
			{
				int i;
				int nCount;

				if( m_aEventSinkHelpers != null )
				{
					nCount = m_aEventSinkHelpers.Count;

					for( i = 0; i < nCount; i++ )
					{
						_IShedPlayer3CtlEvents_SinkHelper eventSink = (_IShedPlayer3CtlEvents_SinkHelper) m_aEventSinkHelpers[i];

						if( eventSink.m_InfoClickedDelegate != null && eventSink.m_InfoClickedDelegate.Equals( handler ) )
						{
							// Remove the handler from our list and unadvise it on the connection point
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise( eventSink.m_dwCookie );

							// If there are no more handlers in the list, release the connection point
							if( nCount == 1 )
							{
								System.Runtime.InteropServices.Marshal.ReleaseComObject( m_ConnectionPoint );
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}

							break;
						}
					}
				}
			}
		}
		
		public _IShedPlayer3CtlEvents_EventProvider( object contObj)
		{
			// The cast throws if contObj is not a connection point container. Nothing is advised
			// until the first handler is added.
			m_ConnectionPointContainer = (IConnectionPointContainer)contObj;
		}

		public void Dispose()
		{
			Finalize();		
			System.GC.SuppressFinalize(this);
		}
	}
}
