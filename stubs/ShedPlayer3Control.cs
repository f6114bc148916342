// Stand-in for the previewer ActiveX control (CLSID A817E7A2-43FA-11D0-9E44-00AA00B6770A), which
// only exists as a Windows COM object. It plays nothing: it keeps the playlist and each movie's
// trim points, shows the current movie's file name and the last key forwarded to it, lets the user
// type a trim start and end in seconds, and raises TrimChanged and InfoClicked on the sinks
// advised on its connection point.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using SHEDPLAYER3Lib;

namespace ShedPlayer3Stub
{
    [Guid("A817E7A2-43FA-11D0-9E44-00AA00B6770A"), ClassInterface(ClassInterfaceType.None)]
    public class ShedPlayer3Control : UserControl, IShedPlayer3Ctl, IConnectionPointContainer, IConnectionPoint
    {
        private class Movie
        {
            public string file;
            public double start, end;
        }

        private readonly Dictionary<int, Movie> playlist = new Dictionary<int, Movie>();
        private readonly Dictionary<int, _IShedPlayer3CtlEvents> sinks = new Dictionary<int, _IShedPlayer3CtlEvents>();
        private int nextId = 1;
        private int nextCookie = 1;
        private int current;
        private sbyte playable = 1;
        private readonly Label movieLabel = new Label();
        private readonly Label keyLabel = new Label();
        private readonly TextBox trimStartBox = new TextBox();
        private readonly TextBox trimEndBox = new TextBox();
        private readonly Button trimButton = new Button();
        private readonly Button infoButton = new Button();

        public ShedPlayer3Control()
        {
            movieLabel.SetBounds(8, 8, 300, 20);
            keyLabel.SetBounds(8, 32, 300, 20);
            trimStartBox.SetBounds(8, 60, 60, 20);
            trimEndBox.SetBounds(76, 60, 60, 20);
            trimButton.SetBounds(144, 58, 60, 24);
            trimButton.Text = "Trim";
            trimButton.Click += delegate { setTrim(); };
            infoButton.SetBounds(212, 58, 60, 24);
            infoButton.Text = "Info";
            infoButton.Click += delegate { foreach (_IShedPlayer3CtlEvents sink in new List<_IShedPlayer3CtlEvents>(sinks.Values)) sink.InfoClicked(); };
            Controls.AddRange(new Control[] { movieLabel, keyLabel, trimStartBox, trimEndBox, trimButton, infoButton });
            showMovie(0);
        }

        public uint FillColor
        {
            get { return (uint)ColorTranslator.ToOle(BackColor); }
            set
            {
                BackColor = ColorTranslator.FromOle((int)value);
                ForeColor = BackColor.GetBrightness() < 0.5 ? Color.White : Color.Black;
            }
        }

        public sbyte Playable
        {
            get { return playable; }
            set { playable = value; showMovie(current); }
        }

        public int addMovie(string movieFile)
        {
            Movie movie = new Movie();
            movie.file = movieFile;
            playlist[nextId] = movie;
            return nextId++;
        }

        public void showMovie(int playlistID)
        {
            current = playlist.ContainsKey(playlistID) ? playlistID : 0;
            Movie movie = current != 0 ? playlist[current] : null;
            movieLabel.Text = movie != null ? Path.GetFileName(movie.file) : "No movie";
            trimStartBox.Text = movie != null && movie.end > movie.start ? movie.start.ToString() : "";
            trimEndBox.Text = movie != null && movie.end > movie.start ? movie.end.ToString() : "";
            trimStartBox.Enabled = trimEndBox.Enabled = trimButton.Enabled = infoButton.Enabled = movie != null && playable != 0;
        }

        public void removeMovie(int playlistID)
        {
            playlist.Remove(playlistID);
            if (playlistID == current)
                showMovie(0);
        }

        /// <summary>In seconds from the start of the movie; both 0 when it is not trimmed.</summary>
        public void getTrimPoints(int playlistID, out double pStart, out double pEnd)
        {
            Movie movie;
            playlist.TryGetValue(playlistID, out movie);
            pStart = movie != null ? movie.start : 0;
            pEnd = movie != null ? movie.end : 0;
        }

        public void doKeyPress(int WParam, int LParam)
        {
            keyLabel.Text = "Key: " + (Keys)WParam;
        }

        /// <summary>Takes the typed trim for the current movie; an empty end clears it.</summary>
        private void setTrim()
        {
            double start, end;
            if (!double.TryParse(trimStartBox.Text, out start))
                start = 0;
            if (!double.TryParse(trimEndBox.Text, out end))
                end = 0;
            playlist[current].start = end > start ? start : 0;
            playlist[current].end = end > start ? end : 0;
            foreach (_IShedPlayer3CtlEvents sink in new List<_IShedPlayer3CtlEvents>(sinks.Values))
                sink.TrimChanged();
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            // Any other interface gives a null point here, where COM specifies the
            // CONNECT_E_NOCONNECTION error.
            ppCP = riid == typeof(_IShedPlayer3CtlEvents).GUID ? this : null;
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            // A sink lacking the event interface fails here with InvalidCastException, not COM's
            // CONNECT_E_CANNOTCONNECT.
            sinks[nextCookie] = (_IShedPlayer3CtlEvents)pUnkSink;
            pdwCookie = nextCookie++;
        }

        public void Unadvise(int dwCookie)
        {
            // An unknown cookie is ignored here, where COM specifies CONNECT_E_NOCONNECTION.
            sinks.Remove(dwCookie);
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            // This method and the three below throw NotSupportedException in this stub, though a
            // COM connection point container and connection point answer them.
            throw new NotSupportedException();
        }

        public void GetConnectionInterface(out Guid pIID)
        {
            throw new NotSupportedException();
        }

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
        {
            throw new NotSupportedException();
        }

        public void EnumConnections(out IEnumConnections ppEnum)
        {
            throw new NotSupportedException();
        }
    }
}
