// Stand-in for the ActiveX host of Windows Forms. Mono's AxHost throws "COM/ActiveX support is not
// implemented" as soon as a control is shown; this one, compiled into the program, shadows it for
// the AxShedPlayer3Ctl wrapper. Instead of creating a COM object it makes the program's own class
// whose Guid is the CLSID (stubs/ShedPlayer3Control.cs), shows it inside the host and connects
// event sinks through its IConnectionPointContainer.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace System.Windows.Forms
{
    public abstract class AxHost : Control, ISupportInitialize
    {
        private readonly Guid clsid;
        private object instance;

        protected AxHost(string clsid)
        {
            this.clsid = new Guid(clsid);
        }

        /// <summary>
        /// Both init methods do nothing in this stub, so the hosted object is made only when the
        /// handle is created, in OnHandleCreated.
        /// </summary>
        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (instance == null)
            {
                foreach (Type type in typeof(AxHost).Assembly.GetTypes())
                {
                    if (!type.IsImport && !type.IsAbstract && type.IsDefined(typeof(GuidAttribute), false) && type.GUID == clsid)
                        instance = Activator.CreateInstance(type);
                }
                // When no type in this assembly has a matching Guid, instance stays null and
                // nothing is shown, with no error, while Windows Forms fails when the CLSID's COM
                // class can't be created.
                Control control = instance as Control;
                if (control != null)
                {
                    control.Dock = DockStyle.Fill;
                    Controls.Add(control);
                }
                AttachInterfaces();
                CreateSink();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && instance != null)
            {
                DetachSink();
                instance = null;
            }
            base.Dispose(disposing);
        }

        protected virtual void AttachInterfaces()
        {
        }

        protected virtual void CreateSink()
        {
        }

        protected virtual void DetachSink()
        {
        }

        public object GetOcx()
        {
            return instance;
        }

        protected static Color GetColorFromOleColor(uint color)
        {
            return ColorTranslator.FromOle((int)color);
        }

        protected static uint GetOleColorFromColor(Color color)
        {
            return (uint)ColorTranslator.ToOle(color);
        }

        public enum ActiveXInvokeKind
        {
            MethodInvoke,
            PropertyGet,
            PropertySet
        }

        public class InvalidActiveXStateException : Exception
        {
            public InvalidActiveXStateException(string name, ActiveXInvokeKind kind)
                : base("The ActiveX control is not created yet: " + kind + " " + name)
            {
            }
        }

        [AttributeUsage(AttributeTargets.Class, Inherited = false)]
        public sealed class ClsidAttribute : Attribute
        {
            private readonly string val;

            public ClsidAttribute(string clsid)
            {
                val = clsid;
            }

            public string Value
            {
                get { return val; }
            }
        }

        /// <summary>Advises a sink on the source's connection point for an event interface.</summary>
        public class ConnectionPointCookie
        {
            private IConnectionPoint connectionPoint;
            private int cookie;

            public ConnectionPointCookie(object source, object sink, Type eventInterface)
            {
                Guid iid = eventInterface.GUID;
                ((IConnectionPointContainer)source).FindConnectionPoint(ref iid, out connectionPoint);
                if (connectionPoint == null)
                    throw new ArgumentException("The source has no connection point for " + eventInterface.Name);
                if (!eventInterface.IsInstanceOfType(sink))
                    throw new InvalidCastException("The sink does not implement " + eventInterface.Name);
                connectionPoint.Advise(sink, out cookie);
            }

            public void Disconnect()
            {
                if (connectionPoint != null)
                {
                    connectionPoint.Unadvise(cookie);
                    connectionPoint = null;
                }
            }
        }
    }
}
