/*
 * Main window of the converter. Added files become grid rows whose Tag holds a VideoData.
 * Selecting a row shows that clip in the previewer and the thumbnail box, and the previewer's trim
 * events write trim points back onto the selected clip. Convert turns the ticked rows into
 * ConversionJobs and runs them in order on a background thread, while a 500 ms UI timer polls each
 * job and writes its state into the row until the thread ends. Stop sets a shared volatile flag
 * and stops any converter still running. The Help items call a web service for problem reports,
 * activation and deactivation, and key files added through the file dialog are routed to
 * activation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using AxSHEDPLAYER3Lib;
using conversionDLL;
using Voltaic.Convert;
using Voltaic.UI.Properties;
using Voltaic.Util;

namespace Voltaic.UI
{
	/// <summary>
	/// The main window: the list of clips to convert, the previewer of the selected clip, and the
	/// menus that start everything the program does.
	/// </summary>
	public class mainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// One clip of a conversion run. The worker thread sets converter, then result once the
		/// clip is done; the progress timer reads them.
		/// </summary>
		private class ConversionJob
		{
			/// <summary>
			/// The row whose progress cell the timer updates.
			/// </summary>
			public DataGridViewRow row;
			public VideoData data;
			public String name;
			public bool addTitle;
			/// <summary>
			/// Null until the worker reaches this job. The worker sets it before runConvert, so the
			/// timer and Stop can then reach the running converter.
			/// </summary>
			public volatile Converter converter;
			/// <summary>
			/// Set only after result is stored, so a reader that sees true can read result.
			/// </summary>
			public volatile bool finished;
			/// <summary>
			/// The final progress. It is read instead of polling the converter once finished is
			/// true.
			/// </summary>
			public ConvProgress result;
			/// <summary>
			/// Keeps the error box from reappearing on later timer ticks.
			/// </summary>
			public bool errorShown;
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuStrip menuStrip;
		private System.Windows.Forms.ToolStripMenuItem fileMenu;
		internal System.Windows.Forms.ToolStripMenuItem addMenuItem;
		internal System.Windows.Forms.ToolStripMenuItem removeMenuItem;
		internal System.Windows.Forms.ToolStripMenuItem convertMenuItem;
		internal System.Windows.Forms.ToolStripMenuItem stopMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exitMenuItem;
		private System.Windows.Forms.ToolStripMenuItem toolsMenu;
		internal System.Windows.Forms.ToolStripMenuItem preferencesMenuItem;
		private System.Windows.Forms.ToolStripMenuItem helpMenu;
		internal System.Windows.Forms.ToolStripMenuItem reportProblemMenuItem;
		internal System.Windows.Forms.ToolStripMenuItem checkUpdatesMenuItem;
		internal System.Windows.Forms.ToolStripMenuItem activateMenuItem;
		internal System.Windows.Forms.ToolStripMenuItem deactivateMenuItem;
		private System.Windows.Forms.ToolStripMenuItem buyMenuItem;
		internal System.Windows.Forms.ToolStripMenuItem aboutMenuItem;
		internal System.Windows.Forms.DataGridView fileConversionList;
		private System.Windows.Forms.DataGridViewCheckBoxColumn convertColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn fileColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn durationColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn trimmedColumn;
		private System.Windows.Forms.DataGridViewTextBoxColumn progressColumn;
		internal AxSHEDPLAYER3Lib.AxShedPlayer3Ctl previewer;
		internal System.Windows.Forms.PictureBox thumbnailBox;
		private System.Windows.Forms.Timer progressTimer;
		internal System.Windows.Forms.OpenFileDialog openFileDialog;

		/// <summary>
		/// Added to the application's filter list in the constructor and removed in Dispose, so the
		/// application does not keep calling it after the form is gone.
		/// </summary>
		private TestMessageFilter messageFilter;
		/// <summary>
		/// Replaced as a whole when a new run starts. The timer and Stop iterate the current run's
		/// jobs.
		/// </summary>
		private List<ConversionJob> jobs = new List<ConversionJob>();
		/// <summary>
		/// Null before the first run. While it is alive, Convert and Remove do nothing.
		/// </summary>
		private Thread conversionThread;
		/// <summary>
		/// Written by Stop on the UI thread and read by the worker between clips.
		/// </summary>
		private volatile bool stopping;
		/// <summary>
		/// Log of the last clip to finish, written by the worker. It stays null until a clip
		/// finishes and is included in problem reports.
		/// </summary>
		private ProcessingLog conversionLog;

		public mainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			messageFilter = new TestMessageFilter(this, previewer);
			Application.AddMessageFilter(messageFilter);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				Application.RemoveMessageFilter(messageFilter);
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.menuStrip = new System.Windows.Forms.MenuStrip();
			this.fileMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.addMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.removeMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.convertMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.stopMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolsMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.preferencesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.helpMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.reportProblemMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.checkUpdatesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.activateMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.deactivateMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.buyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.aboutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.fileConversionList = new System.Windows.Forms.DataGridView();
			this.convertColumn = new System.Windows.Forms.DataGridViewCheckBoxColumn();
			this.fileColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.durationColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.trimmedColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.progressColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.previewer = new AxSHEDPLAYER3Lib.AxShedPlayer3Ctl();
			this.thumbnailBox = new System.Windows.Forms.PictureBox();
			this.progressTimer = new System.Windows.Forms.Timer(this.components);
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.menuStrip.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.fileConversionList)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.previewer)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.thumbnailBox)).BeginInit();
			this.SuspendLayout();
			// 
			// menuStrip
			// 
			this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.fileMenu,
			this.toolsMenu,
			this.helpMenu});
			this.menuStrip.Location = new System.Drawing.Point(0, 0);
			this.menuStrip.Name = "menuStrip";
			this.menuStrip.Size = new System.Drawing.Size(800, 24);
			this.menuStrip.TabIndex = 0;
			// 
			// fileMenu
			// 
			this.fileMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.addMenuItem,
			this.removeMenuItem,
			this.convertMenuItem,
			this.stopMenuItem,
			this.exitMenuItem});
			this.fileMenu.Name = "fileMenu";
			this.fileMenu.Text = "&File";
			// 
			// addMenuItem
			// 
			this.addMenuItem.Name = "addMenuItem";
			this.addMenuItem.Text = "&Add...";
			this.addMenuItem.Click += new System.EventHandler(this.addMenuItem_Click);
			// 
			// removeMenuItem
			// 
			this.removeMenuItem.Name = "removeMenuItem";
			this.removeMenuItem.Text = "&Remove";
			this.removeMenuItem.Click += new System.EventHandler(this.removeMenuItem_Click);
			// 
			// convertMenuItem
			// 
			this.convertMenuItem.Name = "convertMenuItem";
			this.convertMenuItem.Text = "&Convert";
			this.convertMenuItem.Click += new System.EventHandler(this.convertMenuItem_Click);
			// 
			// stopMenuItem
			// 
			this.stopMenuItem.Name = "stopMenuItem";
			this.stopMenuItem.Text = "&Stop";
			this.stopMenuItem.Click += new System.EventHandler(this.stopMenuItem_Click);
			// 
			// exitMenuItem
			// 
			this.exitMenuItem.Name = "exitMenuItem";
			this.exitMenuItem.Text = "E&xit";
			this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
			// 
			// toolsMenu
			// 
			this.toolsMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.preferencesMenuItem});
			this.toolsMenu.Name = "toolsMenu";
			this.toolsMenu.Text = "&Tools";
			// 
			// preferencesMenuItem
			// 
			this.preferencesMenuItem.Name = "preferencesMenuItem";
			this.preferencesMenuItem.Text = "&Preferences...";
			this.preferencesMenuItem.Click += new System.EventHandler(this.preferencesMenuItem_Click);
			// 
			// helpMenu
			// 
			this.helpMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.reportProblemMenuItem,
			this.checkUpdatesMenuItem,
			this.activateMenuItem,
			this.deactivateMenuItem,
			this.buyMenuItem,
			this.aboutMenuItem});
			this.helpMenu.Name = "helpMenu";
			this.helpMenu.Text = "&Help";
			// 
			// reportProblemMenuItem
			// 
			this.reportProblemMenuItem.Name = "reportProblemMenuItem";
			this.reportProblemMenuItem.Text = "&Report a Problem...";
			this.reportProblemMenuItem.Click += new System.EventHandler(this.reportProblemMenuItem_Click);
			// 
			// checkUpdatesMenuItem
			// 
			this.checkUpdatesMenuItem.Name = "checkUpdatesMenuItem";
			this.checkUpdatesMenuItem.Text = "Check for &Updates";
			this.checkUpdatesMenuItem.Click += new System.EventHandler(this.checkUpdatesMenuItem_Click);
			// 
			// activateMenuItem
			// 
			this.activateMenuItem.Name = "activateMenuItem";
			this.activateMenuItem.Text = "A&ctivate...";
			this.activateMenuItem.Click += new System.EventHandler(this.activateMenuItem_Click);
			// 
			// deactivateMenuItem
			// 
			this.deactivateMenuItem.Name = "deactivateMenuItem";
			this.deactivateMenuItem.Text = "&Deactivate";
			this.deactivateMenuItem.Click += new System.EventHandler(this.deactivateMenuItem_Click);
			// 
			// buyMenuItem
			// 
			this.buyMenuItem.Name = "buyMenuItem";
			this.buyMenuItem.Text = "&Buy";
			this.buyMenuItem.Click += new System.EventHandler(this.buyMenuItem_Click);
			// 
			// aboutMenuItem
			// 
			this.aboutMenuItem.Name = "aboutMenuItem";
			this.aboutMenuItem.Text = "&About";
			this.aboutMenuItem.Click += new System.EventHandler(this.aboutMenuItem_Click);
			// 
			// fileConversionList
			// 
			this.fileConversionList.AllowUserToAddRows = false;
			this.fileConversionList.AllowUserToDeleteRows = false;
			this.fileConversionList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.fileConversionList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
			this.convertColumn,
			this.fileColumn,
			this.durationColumn,
			this.trimmedColumn,
			this.progressColumn});
			this.fileConversionList.Location = new System.Drawing.Point(12, 27);
			this.fileConversionList.Name = "fileConversionList";
			this.fileConversionList.RowHeadersVisible = false;
			this.fileConversionList.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.fileConversionList.Size = new System.Drawing.Size(460, 411);
			this.fileConversionList.TabIndex = 1;
			this.fileConversionList.SelectionChanged += new System.EventHandler(this.fileConversionList_SelectionChanged);
			// 
			// convertColumn
			// 
			this.convertColumn.HeaderText = "Convert";
			this.convertColumn.Name = "convertColumn";
			this.convertColumn.Width = 50;
			// 
			// fileColumn
			// 
			this.fileColumn.HeaderText = "File";
			this.fileColumn.Name = "fileColumn";
			this.fileColumn.ReadOnly = true;
			this.fileColumn.Width = 150;
			// 
			// durationColumn
			// 
			this.durationColumn.HeaderText = "Duration";
			this.durationColumn.Name = "durationColumn";
			this.durationColumn.ReadOnly = true;
			this.durationColumn.Width = 60;
			// 
			// trimmedColumn
			// 
			this.trimmedColumn.HeaderText = "Trimmed";
			this.trimmedColumn.Name = "trimmedColumn";
			this.trimmedColumn.ReadOnly = true;
			this.trimmedColumn.Width = 110;
			// 
			// progressColumn
			// 
			this.progressColumn.HeaderText = "Progress";
			this.progressColumn.Name = "progressColumn";
			this.progressColumn.ReadOnly = true;
			this.progressColumn.Width = 200;
			// 
			// previewer
			// 
			this.previewer.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.previewer.Enabled = true;
			this.previewer.Location = new System.Drawing.Point(480, 27);
			this.previewer.Name = "previewer";
			this.previewer.Size = new System.Drawing.Size(308, 200);
			this.previewer.TabIndex = 2;
			this.previewer.TrimChanged += new System.EventHandler(this.previewer_TrimChanged);
			this.previewer.InfoClicked += new System.EventHandler(this.previewer_InfoClicked);
			// 
			// thumbnailBox
			// 
			this.thumbnailBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.thumbnailBox.Location = new System.Drawing.Point(480, 235);
			this.thumbnailBox.Name = "thumbnailBox";
			this.thumbnailBox.Size = new System.Drawing.Size(160, 90);
			this.thumbnailBox.TabIndex = 3;
			this.thumbnailBox.TabStop = false;
			// 
			// progressTimer
			// 
			this.progressTimer.Interval = 500;
			this.progressTimer.Tick += new System.EventHandler(this.progressTimer_Tick);
			// 
			// openFileDialog
			// 
			this.openFileDialog.Multiselect = true;
			// 
			// mainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(800, 450);
			this.Controls.Add(this.thumbnailBox);
			this.Controls.Add(this.previewer);
			this.Controls.Add(this.fileConversionList);
			this.Controls.Add(this.menuStrip);
			this.MainMenuStrip = this.menuStrip;
			this.Name = "mainForm";
			this.Text = "VoltaicHD";
			this.Load += new System.EventHandler(this.mainForm_Load);
			this.menuStrip.ResumeLayout(false);
			this.menuStrip.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.fileConversionList)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.previewer)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.thumbnailBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private void mainForm_Load(object sender, EventArgs e)
		{
			previewer.FillColor = Color.Black;
		}

		private VideoData getSelectedVideo()
		{
			// CurrentRow is null when the list is empty.
			if (fileConversionList.CurrentRow == null)
				return null;
			// addFiles stores the clip's VideoData in the row's Tag.
			return (VideoData)fileConversionList.CurrentRow.Tag;
		}

		private void addMenuItem_Click(object sender, EventArgs e)
		{
			// Join puts ";*" between extensions and the leading "*" covers the first one, so
			// extensions a and b become "*a;*b".
			openFileDialog.Filter = "Movies|*" + String.Join(";*", VoltaicConstants.VALID_VIDEO_EXTENSION) +
				"|Activation key|*" + String.Join(";*", VoltaicConstants.VALID_OTHER_EXTENSION);
			// Multiselect is on, so FileNames can hold several files.
			if (openFileDialog.ShowDialog(this) == DialogResult.OK)
				addFiles(openFileDialog.FileNames);
		}

		/// <summary>
		/// Lists each movie with its details and thumbnail and hands it to the previewer; a movie
		/// already listed is skipped. An activation key file activates this copy instead. Files
		/// that can't be added are reported together at the end.
		/// </summary>
		internal void addFiles(String[] files)
		{
			// Failures are gathered so that they can be reported in a single box after the loop.
			List<ProblemType> problems = new List<ProblemType>();
			foreach (String file in files)
			{
				// The extension is lowercased before lookup, so a key file matches in any case.
				// Its trimmed text is the key, and the file is never listed.
				if (Array.IndexOf(VoltaicConstants.VALID_OTHER_EXTENSION, Path.GetExtension(file).ToLower()) >= 0)
				{
					activate(File.ReadAllText(file).Trim());
					continue;
				}
				if (VoltaicUtils.fileExists(file, fileConversionList))
					continue;
				try
				{
					// Convert names the output after the file: a name it can't take is refused now.
					VoltaicUtils.extractFilename(file);
					// Files that fail isValidFile are reported with the size limit as the reason.
					if (!VoltaicUtils.isValidFile(file))
					{
						problems.Add(new ProblemType(file, "Larger than " + VoltaicConstants.DEMO_FILE_SIZE_IN_MB + " MB, the limit of the trial version", null));
						continue;
					}
					ffmpeg ff = new ffmpeg();
					VideoData data = new VideoData(file, ff.GetFileDetails(file, 1));
					// A GUID in "N" form, 32 hex digits, keeps the thumbnails of same-named clips
					// from colliding in the temp folder.
					data.details.thumbnailName = Path.Combine(Path.GetTempPath(), "voltaic_" + Guid.NewGuid().ToString("N") + ".png");
					// On failure the name is cleared, so selecting the row shows no image.
					if (!ff.CreateThumbnailFile(file, data.details.thumbnailName, thumbnailBox.Width, thumbnailBox.Height))
						data.details.thumbnailName = null;
					// The returned id is how every later previewer call refers to this clip.
					data.playlistId = previewer.addMovie(file);
					DataGridViewRow row = new DataGridViewRow();
					// Cell values follow column order: ticked, path, duration, empty trimmed text,
					// and the not-started progress text.
					row.CreateCells(fileConversionList, true, file, FileDetails.renderDuration(data.details.duration), "", VoltaicConstants.NOT_STARTED);
					row.Tag = data;
					fileConversionList.Rows.Add(row);
				}
				catch (Exception ex)
				{
					// An exception from any step, including the name check, becomes a problem
					// entry carrying its message.
					problems.Add(new ProblemType(file, ex.Message, null));
				}
			}
			if (problems.Count > 0)
			{
				String text = "These files could not be added:\n";
				foreach (ProblemType problem in problems)
					text += "\n" + problem.name + ":\n" + problem.type + "\n";
				MessageBox.Show(this, text, "Add Movies", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		private void removeMenuItem_Click(object sender, EventArgs e)
		{
			// Rows belong to the jobs of a live run, so they can't be removed during one.
			if (conversionThread != null && conversionThread.IsAlive)
				return;
			foreach (DataGridViewRow row in fileConversionList.SelectedRows)
			{
				// The playlist id is read from the Tag before the row goes.
				previewer.removeMovie(((VideoData)row.Tag).playlistId);
				fileConversionList.Rows.Remove(row);
			}
		}

		private void fileConversionList_SelectionChanged(object sender, EventArgs e)
		{
			VideoData data = getSelectedVideo();
			if (data == null)
				return;
			previewer.showMovie(data.playlistId);
			// With no thumbnail file, the background is cleared.
			thumbnailBox.BackgroundImage = data.details.thumbnailName != null ? Image.FromFile(data.details.thumbnailName) : null;
		}

		/// <summary>The previewer's trim points are in seconds; the clip keeps them in ms.</summary>
		private void previewer_TrimChanged(object sender, EventArgs e)
		{
			VideoData data = getSelectedVideo();
			if (data == null)
				return;
			double start, end;
			// The previewer reports the trim points in seconds.
			previewer.getTrimPoints(data.playlistId, out start, out end);
			data.trim = new TrimPoints();
			// The cast truncates, so 12.3456 s becomes 12345 ms.
			data.trim.startMs = (int)(start * 1000);
			data.trim.endMs = (int)(end * 1000);
			// Equal or reversed points mean no trim, so the whole clip is converted.
			data.doTrim = data.trim.endMs > data.trim.startMs;
			fileConversionList.CurrentRow.Cells[VoltaicConstants.COL_TRIMMED].Value = data.doTrim ?
				FileDetails.renderDuration(data.trim.startMs) + " - " + FileDetails.renderDuration(data.trim.endMs) : "";
		}

		private void previewer_InfoClicked(object sender, EventArgs e)
		{
			VideoData data = getSelectedVideo();
			if (data != null)
				MessageBox.Show(this, FileDetails.renderDetails(data.details), "Movie Details");
		}

		/// <summary>
		/// Asks what it needs (output folder, notice, name and title of each output), then
		/// converts the ticked movies one after another on a worker thread: a new Converter for
		/// each, or one joining Converter for all of them.
		/// </summary>
		private void convertMenuItem_Click(object sender, EventArgs e)
		{
			if (conversionThread != null && conversionThread.IsAlive)
				return;
			// The cutoff is set before any Converter is created, so it applies to the whole run.
			if (!Registration.getInstance().isRegistered() && VoltaicConstants.DEMO_USE_CUTOFF)
				ffmpeg.setDemoCutoffSize(VoltaicConstants.DEMO_CUTOFF_SIZE_MS);
			// When the user is to pick the folder and isOutputDirectorySet returns false, the run
			// is not started.
			if (Settings.Default.outputDirectoryType == (int)VoltaicUtils.OutputDirectoryType.PROMPT_USER && !VoltaicUtils.isOutputDirectorySet())
				return;
			// AVCHD output checks avchdShowPopup. Every other format checks aviMovShowPopup.
			if (Settings.Default.outputFormat == VoltaicConstants.OUTPUT_FORMAT_AVCHD ? Settings.Default.avchdShowPopup : Settings.Default.aviMovShowPopup)
			{
				ConvertPopupForm popup = new ConvertPopupForm();
				popup.ShowDialog(this);
				if (!popup.wasAccepted())
					return;
			}

			// Commits a checkbox edit still in progress, so a tick just clicked is counted.
			fileConversionList.EndEdit();
			List<ConversionJob> newJobs = new List<ConversionJob>();
			foreach (DataGridViewRow row in fileConversionList.Rows)
			{
				// true.Equals is false for a null or unticked value, without a cast.
				if (!true.Equals(row.Cells[VoltaicConstants.COL_CONVERTCHECK].Value))
					continue;
				ConversionJob job = new ConversionJob();
				job.row = row;
				job.data = (VideoData)row.Tag;
				// When joining, only the first clip asks for a name. Later clips copy its name and
				// title choice.
				if (newJobs.Count > 0 && Settings.Default.joinMovies)
				{
					job.name = newJobs[0].name;
					job.addTitle = newJobs[0].addTitle;
				}
				else
				{
					TitleForm titleForm = new TitleForm();
					titleForm.setData("Movie File: " + Path.GetFileName(job.data.filename), VoltaicUtils.extractFilename(job.data.filename), false);
					titleForm.ShowDialog(this);
					// Cancelling any title dialog abandons the whole run before the thread starts.
					if (!titleForm.wasAccepted())
						return;
					job.name = titleForm.getName();
					job.addTitle = titleForm.hasAddTitle();
				}
				row.Cells[VoltaicConstants.COL_PROGRESS].Value = VoltaicConstants.QUEUED;
				newJobs.Add(job);
			}
			if (newJobs.Count == 0)
				return;

			jobs = newJobs;
			stopping = false;
			// Playback is disabled for the run. The timer sets it back to 1 when the thread ends.
			previewer.Playable = 0;
			conversionThread = new Thread(runConversions);
			// A background thread does not keep the process alive after the window closes.
			conversionThread.IsBackground = true;
			conversionThread.Start(jobs);
			progressTimer.Start();
		}

		private void runConversions(object state)
		{
			// When joining, one Converter(true) takes every clip, and endFullConversion finishes
			// it after the loop.
			Converter joined = Settings.Default.joinMovies ? new Converter(true) : null;
			foreach (ConversionJob job in (List<ConversionJob>)state)
			{
				// The flag is checked only between clips. A clip already running is halted by Stop
				// through its converter.
				if (stopping)
					break;
				Converter converter = joined ?? new Converter(false);
				converter.setConversion(job.data.filename, job.data.details, job.name, job.addTitle, job.data.doTrim, job.data.trim);
				// Published before runConvert, so the timer can poll live progress and Stop can
				// reach it.
				job.converter = converter;
				converter.runConvert();
				// The result is stored before finished is set, so the timer never sees finished
				// without a result.
				job.result = converter.checkProgress();
				job.finished = true;
				conversionLog = converter.getLog();
			}
			if (joined != null)
				joined.endFullConversion();
		}

		private void stopMenuItem_Click(object sender, EventArgs e)
		{
			// The flag is set first, so the worker won't start another clip even if no converter
			// is running at the moment.
			stopping = true;
			foreach (ConversionJob job in jobs)
			{
				// Only converters that have started and not finished are stopped.
				if (job.converter != null && !job.finished)
					job.converter.stop();
			}
		}

		/// <summary>Shows each movie's state in the progress column until the run is over.</summary>
		private void progressTimer_Tick(object sender, EventArgs e)
		{
			foreach (ConversionJob job in jobs)
			{
				if (job.converter == null)
				{
					// Once stopping, the worker will not reach an unstarted job, so it shows as
					// not started rather than queued.
					job.row.Cells[VoltaicConstants.COL_PROGRESS].Value = stopping ? VoltaicConstants.NOT_STARTED : VoltaicConstants.QUEUED;
					continue;
				}
				// Read once, so the progress choice and the error check below agree within a tick.
				bool finished = job.finished;
				ConvProgress progress = finished ? job.result : job.converter.checkProgress();
				String text;
				if (progress.status == ConvStatus.NOTSTARTED)
					text = VoltaicConstants.PREPARING;
				else if (progress.status == ConvStatus.INPROGRESS)
					text = VoltaicConstants.CONVERTING + " (stage " + progress.stage + " of " + progress.nstages + ")" +
						(progress.percentage >= 0 ? " " + (int)progress.percentage + "%" : "");
				else if (progress.status == ConvStatus.COMPLETED)
					text = VoltaicConstants.COMPLETED;
				else if (progress.status == ConvStatus.USERSTOPPED)
					text = "Stopped";
				else
					text = "Error: " + progress.details;
				job.row.Cells[VoltaicConstants.COL_PROGRESS].Value = text;
				// The box appears only for a finished job whose error asks to be shown, and only
				// once per job.
				if (finished && progress.status == ConvStatus.ERROR && progress.bShowError && !job.errorShown)
				{
					job.errorShown = true;
					MessageBox.Show(this, progress.details, "Conversion Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
			// The timer starts only after the thread is created, so conversionThread is never null
			// here.
			if (!conversionThread.IsAlive)
			{
				progressTimer.Stop();
				previewer.Playable = 1;
			}
		}

		private void exitMenuItem_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		private void preferencesMenuItem_Click(object sender, EventArgs e)
		{
			new PreferencesForm().ShowDialog(this);
		}

		/// <summary>
		/// Sends the system details, the selected movie's details and the last conversion's log to
		/// the support service, and shows its reply.
		/// </summary>
		private void reportProblemMenuItem_Click(object sender, EventArgs e)
		{
			VideoData data = getSelectedVideo();
			// The report is the system info, then the selected clip's details if a row is
			// selected, then the last conversion log if one exists.
			String text = VoltaicConstants.getSystemInfo();
			if (data != null)
				text += FileDetails.renderDetails(data.details);
			if (conversionLog != null)
				text += conversionLog.getText();
			String subject = "Problem report" + (data != null ? ": " + Path.GetFileName(data.filename) : "");
			String reply = new WebServiceUtil().logProblem(BuildInfo.GetProductId(), BuildInfo.getFullVersionString(), 0, subject, text);
			MessageBox.Show(this, reply, "Report a Problem");
		}

		private void checkUpdatesMenuItem_Click(object sender, EventArgs e)
		{
			if (new VoltaicUtils().updateCheck())
				MessageBox.Show(this, "A new version of " + BuildInfo.getProductName() + " is available from " + VoltaicConstants.VoltaicSiteURL, "Check for Updates");
		}

		private void activateMenuItem_Click(object sender, EventArgs e)
		{
			// Restricts the dialog to key files. addFiles then routes each one to activate.
			openFileDialog.Filter = "Activation key|*" + String.Join(";*", VoltaicConstants.VALID_OTHER_EXTENSION);
			if (openFileDialog.ShowDialog(this) == DialogResult.OK)
				addFiles(openFileDialog.FileNames);
		}

		/// <summary>
		/// Asks the licence server to activate this copy with key and shows its reply; when the
		/// server can't be reached, shows how to activate by email instead.
		/// </summary>
		internal void activate(String key)
		{
			WebServiceUtil service = new WebServiceUtil();
			String reply = service.activate(BuildInfo.GetProductId(), key, new String[] { VoltaicConstants.getSystemInfo() });
			// If the server could not be reached, the offline form is shown instead and
			// Registration is not updated.
			if (service.getErrorContactingServer())
			{
				OfflineActivationForm offline = new OfflineActivationForm();
				offline.setEmailTo(VoltaicConstants.OFFLINE_SUPPORT_EMAIL);
				// Line breaks are turned into CRLF for the email body.
				offline.setEmailBody(("Activation key: " + key + "\n\n" + VoltaicConstants.getSystemInfo()).Replace("\n", "\r\n"));
				offline.ShowDialog(this);
				return;
			}
			// The key and the server's reply are handed to Registration together.
			Registration.getInstance().activated(key, reply);
			MessageBox.Show(this, reply, "Activation");
		}

		private void deactivateMenuItem_Click(object sender, EventArgs e)
		{
			WebServiceUtil service = new WebServiceUtil();
			String reply = service.deactivate(BuildInfo.GetProductId(), Registration.getInstance().getKey(), new String[] { VoltaicConstants.getSystemInfo() });
			// Registration is updated only when the server was reached. The reply is shown either
			// way.
			if (!service.getErrorContactingServer())
				Registration.getInstance().deactivated(reply);
			MessageBox.Show(this, reply, "Deactivation");
		}

		private void buyMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// Opens the store address with the system's default handler. If that fails, the
				// address is shown as text instead.
				Process.Start(VoltaicConstants.VoltaicStoreURL);
			}
			catch (Exception)
			{
				MessageBox.Show(this, "Please visit " + VoltaicConstants.VoltaicStoreURL, "Buy");
			}
		}

		internal String getAboutText()
		{
			// The text is product name, version, build label, then the site name and address after
			// a blank line.
			return BuildInfo.getProductName() + "\nVersion " + BuildInfo.getFullVersionString() + "\n" + BuildInfo.getBuildLabel() +
				"\n\n" + VoltaicConstants.VoltaicSiteName + "\n" + VoltaicConstants.VoltaicSiteURL;
		}

		private void aboutMenuItem_Click(object sender, EventArgs e)
		{
			MessageBox.Show(this, getAboutText(), "About " + BuildInfo.getProductName());
		}
	}
}
