/*
 * Wraps a COM ActiveX control in a Windows Forms control by deriving from AxHost, which creates
 * the control from the class id and calls the overridden hooks. AttachInterfaces stores the
 * control's interface in ocx. CreateSink then builds an event multicaster and a connection point
 * on that interface, and DetachSink disconnects it. Each property and method forwards to ocx and
 * throws InvalidActiveXStateException while ocx is null, so the control must be attached before
 * any member is used.
 */
namespace AxSHEDPLAYER3Lib
{
    using System;

    using System.Runtime.InteropServices;
    using System.Windows.Forms;


    // **********************************************************************
    // Wrapper class for the ActiveX control type 
    // SHEDPLAYER3Lib.ShedPlayer3Ctl
    // **********************************************************************
    [System.ComponentModel.DesignTimeVisibleAttribute(true)]
    [System.ComponentModel.DefaultEvent("TrimChanged")]
    [System.Windows.Forms.AxHost.ClsidAttribute("{a817e7a2-43fa-11d0-9e44-00aa00b6770a}")]
    public   class AxShedPlayer3Ctl : AxHost
    {

        // Needed by base class to complete ActiveX control initialization.
        //
        public AxShedPlayer3Ctl() : 
                base("a817e7a2-43fa-11d0-9e44-00aa00b6770a")
        {


        }

        // Needed by base class to connect event sinks.
        //
        protected override void CreateSink()
        {
            try 
            {
                // The multicaster is given this wrapper so that incoming COM events can be passed
                // on through the internal Raise methods below.
                eventMulticaster = new AxShedPlayer3CtlEventMulticaster(this);
                // The connection point binds the multicaster to the event interface on ocx. If ocx
                // is still null or the advise fails, the catch swallows the exception, cookie
                // stays null and no events arrive.
                cookie = new AxHost.ConnectionPointCookie(ocx, eventMulticaster, typeof(SHEDPLAYER3Lib._IShedPlayer3CtlEvents));
            }
            catch (System.Exception)
            {
            }

        }

        // Needed by base class to disconnect event sinks.
        // 
        protected override void DetachSink()
        {
            try 
            {
                // If CreateSink never assigned cookie, this throws NullReferenceException, which
                // the empty catch absorbs.
                cookie.Disconnect();
            }
            catch (System.Exception)
            {
            }

        }

        // Needed by base class for late-bound interface retrieval after the 
        // ActiveX control is instantiated.
        //
        protected override void AttachInterfaces()
        {
            try 
            {
                // If the cast fails, the exception is swallowed and ocx stays null, so every later
                // member call throws InvalidActiveXStateException.
                ocx = (SHEDPLAYER3Lib.IShedPlayer3Ctl) GetOcx();
            }
            catch (System.Exception)
            {
            }

        }

        // The following methods are included to assist you in raising events that are
        // coming from the ActiveX and routing them to the user of the wrapped control.
        // 
        internal void RaiseOnTrimChanged(object sender, System.EventArgs e)
        {
            // The null check means no exception is raised when no handler is subscribed. The
            // sender is passed through unchanged rather than replaced with this wrapper.
            if (TrimChanged != null)
            {
                TrimChanged(sender, e);
            }

        }
        internal void RaiseOnInfoClicked(object sender, System.EventArgs e)
        {
            // Follows the same pattern as RaiseOnTrimChanged, for the InfoClicked event.
            if (InfoClicked != null)
            {
                InfoClicked(sender, e);
            }

        }


        [DispId(-510)]
        [ComAliasName("System.UInt32")]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public virtual System.Drawing.Color FillColor
        {
            get
            {
                if ((this.ocx == null))
                {
                    throw new AxHost.InvalidActiveXStateException("FillColor", AxHost.ActiveXInvokeKind.PropertyGet);
                }
                // The COM property holds an OLE color as a 32-bit unsigned value, as the
                // ComAliasName shows; AxHost converts it to a System.Drawing.Color on read.
                return AxHost.GetColorFromOleColor(this.ocx.FillColor);
            }
            set
            {
                if ((this.ocx == null))
                {
                    throw new AxHost.InvalidActiveXStateException("FillColor", AxHost.ActiveXInvokeKind.PropertySet);
                }
                // This converts in the opposite direction, turning the Color back into an OLE
                // color value before assigning it.
                this.ocx.FillColor = AxHost.GetOleColorFromColor(value);
            }
        }


        /// <summary>
        /// Hidden serialization stops the designer from writing this value into generated code,
        /// where it would run before the control exists and ocx is set.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        [DispId(1)]
        public virtual sbyte Playable
        {
            get
            {
                if ((this.ocx == null))
                {
                    throw new AxHost.InvalidActiveXStateException("Playable", AxHost.ActiveXInvokeKind.PropertyGet);
                }
                // The raw signed byte from the COM interface is returned without conversion.
                return this.ocx.Playable;
            }
            set
            {
                if ((this.ocx == null))
                {
                    throw new AxHost.InvalidActiveXStateException("Playable", AxHost.ActiveXInvokeKind.PropertySet);
                }
                this.ocx.Playable = value;
            }
        }

        /// <summary>
        /// Set only in AttachInterfaces; every member below reads this reference and checks it for
        /// null first.
        /// </summary>
        private SHEDPLAYER3Lib.IShedPlayer3Ctl ocx;
        private AxShedPlayer3CtlEventMulticaster eventMulticaster;
        private AxHost.ConnectionPointCookie cookie;


        /// <summary>
        /// Declared as the DefaultEvent, so the designer wires up this event on double-click.
        /// </summary>
        public event System.EventHandler TrimChanged;
        public event System.EventHandler InfoClicked;
            
        // 
        // Automation method addMovie
        public virtual int addMovie(string movieFile)
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("addMovie", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            // Returns whatever integer the control gives for the added file; the wrapper does not
            // interpret it.
            return this.ocx.addMovie(movieFile);
        }
        
        // 
        // Automation method showMovie
        public virtual void showMovie(int playlistID)
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("showMovie", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            this.ocx.showMovie(playlistID);
        }
        
        // 
        // Automation method removeMovie
        public virtual void removeMovie(int playlistID)
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("removeMovie", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            this.ocx.removeMovie(playlistID);
        }
        
        // 
        // Automation method getTrimPoints
        public virtual void getTrimPoints(int playlistID, out double pStart, out double pEnd)
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("getTrimPoints", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            // Both out values are filled by the COM call and passed straight back to the caller.
            this.ocx.getTrimPoints(playlistID, out pStart, out pEnd);
        }
        
        // 
        // Automation method doKeyPress
        public virtual void doKeyPress(int wParam, int lParam)
        {
            if ((this.ocx == null))
            {
                throw new AxHost.InvalidActiveXStateException("doKeyPress", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            // The two integers are forwarded unchanged to the control's own handler.
            this.ocx.doKeyPress(wParam, lParam);
        }
        
    }
}
