/*
 * Provides the main window of a desktop tool that crops, trims, resizes and re-encodes one video
 * at a time by driving external ffmpeg and ffprobe executables. Loading a file probes it, extracts
 * one preview frame to a temporary PNG, and sizes every crop and resize input to that frame's
 * pixel dimensions. Crop, trim and resize values are mirrored between paired controls under
 * boolean guard flags, so a value written by code does not echo back into the handler that caused
 * it. Run gathers the inputs into FfmpegOptions, builds an FfmpegCommand and awaits
 * FfmpegRunner.RunAsync, with log and progress callbacks marshalled back to the UI thread and a
 * fresh CancellationTokenSource for each run. Folders, encoder choices, tool paths and window size
 * are read from a settings object at construction and written back on close, before a run and
 * after tools are located.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TinyVideoCropperLab
{
    public class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor; its properties seed the controls, tool resolution reads
        /// from it, and SaveSettings writes the current control state back into it.
        /// </summary>
        private RegistrySettings settings;
        /// <summary>
        /// Probe result for the loaded file; null means no video is loaded, which several handlers
        /// test before acting.
        /// </summary>
        private VideoInfo currentVideo;
        private string currentInputPath;
        private string ffmpegPath;
        private string ffprobePath;
        /// <summary>
        /// Target of the most recent export; Open Output Folder falls back to its directory when
        /// the folder box is empty.
        /// </summary>
        private string lastOutputPath;
        /// <summary>
        /// Pixel size of the extracted preview frame, not of the probe result; crop coordinates,
        /// resize defaults and the proportional resize math all use these, and zero means no video.
        /// </summary>
        private int processingWidth;
        private int processingHeight;
        /// <summary>
        /// Set while code writes crop values into the numeric boxes or the preview, so
        /// CropNumeric_ValueChanged and VideoPreview_CropChanged ignore the events that result
        /// instead of feeding them back.
        /// </summary>
        private bool updatingCropControls;
        /// <summary>
        /// Makes CropAspectSettingChanged ignore lock and preset changes made by code.
        /// </summary>
        private bool updatingCropAspectControls;
        /// <summary>
        /// Stops the two resize handlers from recomputing each other while one of them, or a reset,
        /// is writing a value.
        /// </summary>
        private bool updatingResizeControls;
        /// <summary>
        /// Separates code-driven writes between the trim text boxes and the range control from user
        /// edits.
        /// </summary>
        private bool updatingTrimControls;
        /// <summary>
        /// True while an FFmpeg job is awaited; it keeps Run disabled and makes closing the form
        /// ask for confirmation.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// Replaced at the start of each run; the Cancel button and form closing signal it, and the
        /// run handler checks it afterwards to tell a canceled run from a finished one.
        /// </summary>
        private CancellationTokenSource runCancellation;
        /// <summary>
        /// File given as the first command-line argument, held until the form is shown and then
        /// cleared; empty when none was given.
        /// </summary>
        private string startupVideoPath;

        private TableLayoutPanel rootLayout;
        private Panel topBar;
        private Button openVideoButton;
        private Button locateFfmpegButton;
        private Label videoInfoLabel;
        private LinkLabel ffmpegNoticeLink;
        private SplitContainer mainSplit;
        private VideoPreviewControl videoPreview;
        private Panel controlsPanel;
        private TableLayoutPanel controlsLayout;
        private ToolTip appToolTip;
        private NumericUpDown cropXBox;
        private NumericUpDown cropYBox;
        private NumericUpDown cropWidthBox;
        private NumericUpDown cropHeightBox;
        private CheckBox cropAspectLockBox;
        private ComboBox cropAspectPresetBox;
        private TextBox startTimeBox;
        private TextBox endTimeBox;
        private Label trimDurationLabel;
        private TrimRangeControl trimRangeControl;
        private CheckBox keepOriginalSizeBox;
        private NumericUpDown resizeWidthBox;
        private NumericUpDown resizeHeightBox;
        private CheckBox keepAspectRatioBox;
        private TextBox outputFileNameBox;
        private TextBox outputFolderBox;
        private Button browseOutputFolderButton;
        private CheckBox copyAudioBox;
        private CheckBox removeAudioBox;
        private NumericUpDown crfBox;
        private ComboBox presetBox;
        private Button runButton;
        private Button cancelButton;
        private Button openOutputFolderButton;
        private ProgressBar progressBar;
        private TextBox logTextBox;

        public MainForm()
            : this(null)
        {
        }

        /// <summary>
        /// Only the first argument is considered, and only when a file exists at that path;
        /// anything else leaves the startup path empty.
        /// </summary>
        public MainForm(string[] args)
        {
            startupVideoPath = string.Empty;
            if (args != null && args.Length > 0 && File.Exists(args[0]))
            {
                startupVideoPath = args[0];
            }

            settings = RegistrySettings.Load();
            InitializeComponent();
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // Controls are filled from settings before AttachEvents wires the change handlers, so
            // these initial assignments trigger none of them.
            ApplySettingsToControls();
            AttachEvents();
            // Resolution here only logs the outcome; prompting for tools is left to EnsureTools
            // when the user opens a video or runs a job.
            TryResolveToolsQuietly();
            AppendLog("Ready.");
        }

        private void AttachEvents()
        {
            FormClosing += MainForm_FormClosing;
            Shown += MainForm_Shown;
            DragEnter += MainForm_DragEnter;
            DragDrop += MainForm_DragDrop;

            openVideoButton.Click += OpenVideoButton_Click;
            locateFfmpegButton.Click += LocateFfmpegButton_Click;
            ffmpegNoticeLink.LinkClicked += FfmpegNoticeLink_LinkClicked;

            videoPreview.CropChanged += VideoPreview_CropChanged;
            // The preview gets its own drag handlers because drops over a child control raise
            // events on that control, not on the form.
            videoPreview.DragEnter += MainForm_DragEnter;
            videoPreview.DragDrop += MainForm_DragDrop;

            cropXBox.ValueChanged += CropNumeric_ValueChanged;
            cropYBox.ValueChanged += CropNumeric_ValueChanged;
            cropWidthBox.ValueChanged += CropNumeric_ValueChanged;
            cropHeightBox.ValueChanged += CropNumeric_ValueChanged;
            cropAspectLockBox.CheckedChanged += CropAspectSettingChanged;
            cropAspectPresetBox.SelectedIndexChanged += CropAspectSettingChanged;

            startTimeBox.TextChanged += TrimTextBox_TextChanged;
            endTimeBox.TextChanged += TrimTextBox_TextChanged;
            trimRangeControl.RangeChanged += TrimRangeControl_RangeChanged;

            keepOriginalSizeBox.CheckedChanged += KeepOriginalSizeBox_CheckedChanged;
            keepAspectRatioBox.CheckedChanged += KeepAspectRatioBox_CheckedChanged;
            resizeWidthBox.ValueChanged += ResizeWidthBox_ValueChanged;
            resizeHeightBox.ValueChanged += ResizeHeightBox_ValueChanged;

            browseOutputFolderButton.Click += BrowseOutputFolderButton_Click;
            copyAudioBox.CheckedChanged += AudioBox_CheckedChanged;
            removeAudioBox.CheckedChanged += AudioBox_CheckedChanged;

            runButton.Click += RunButton_Click;
            cancelButton.Click += CancelButton_Click;
            openOutputFolderButton.Click += OpenOutputFolderButton_Click;
        }

        private void ApplySettingsToControls()
        {
            // The stored window size is used only when both dimensions reach the 940x620 minimum
            // set in InitializeComponent; otherwise the form opens at 1180x820.
            if (settings.LastWindowWidth >= MinimumSize.Width && settings.LastWindowHeight >= MinimumSize.Height)
            {
                Size = new Size(settings.LastWindowWidth, settings.LastWindowHeight);
            }
            else
            {
                Size = new Size(1180, 820);
            }

            outputFolderBox.Text = !string.IsNullOrEmpty(settings.LastOutputFolder)
                ? settings.LastOutputFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            // CRF is clamped into the box's 0 to 51 range, since assigning an out-of-range Value
            // to a NumericUpDown throws.
            crfBox.Value = Math.Max(crfBox.Minimum, Math.Min(crfBox.Maximum, settings.DefaultCrf));
            presetBox.SelectedItem = string.IsNullOrEmpty(settings.DefaultPreset) ? "medium" : settings.DefaultPreset;
            // Assigning a SelectedItem that is not in the list leaves SelectedIndex at -1, so an
            // unknown stored preset falls back to medium here; the crop aspect preset below does
            // the same with Free.
            if (presetBox.SelectedIndex < 0)
            {
                presetBox.SelectedItem = "medium";
            }

            copyAudioBox.Checked = settings.CopyAudio;
            removeAudioBox.Checked = settings.RemoveAudio;
            keepAspectRatioBox.Checked = settings.KeepAspectRatio;
            updatingCropAspectControls = true;
            cropAspectLockBox.Checked = settings.CropAspectLocked;
            cropAspectPresetBox.SelectedItem = string.IsNullOrEmpty(settings.CropAspectPreset) ? "Free" : settings.CropAspectPreset;
            if (cropAspectPresetBox.SelectedIndex < 0)
            {
                cropAspectPresetBox.SelectedItem = "Free";
            }
            updatingCropAspectControls = false;

            // Resizing always starts off at the source size regardless of settings, and the
            // video-dependent controls stay disabled until a load succeeds.
            keepOriginalSizeBox.Checked = true;
            resizeWidthBox.Enabled = false;
            resizeHeightBox.Enabled = false;
            trimRangeControl.Enabled = false;
            UpdateAudioControls();
            SetVideoControlsEnabled(false);
            RefreshCropAspectState(false);
        }

        /// <summary>
        /// Copies the current control state into the settings object and persists it; called on
        /// close, before each run and after tools are located.
        /// </summary>
        private void SaveSettings()
        {
            settings.LastOutputFolder = outputFolderBox.Text.Trim();
            // A null tool path keeps whatever path the settings already hold.
            settings.FfmpegPath = ffmpegPath ?? settings.FfmpegPath;
            settings.FfprobePath = ffprobePath ?? settings.FfprobePath;
            settings.DefaultCrf = (int)crfBox.Value;
            settings.DefaultPreset = Convert.ToString(presetBox.SelectedItem);
            settings.CopyAudio = copyAudioBox.Checked;
            settings.RemoveAudio = removeAudioBox.Checked;
            settings.KeepAspectRatio = keepAspectRatioBox.Checked;
            settings.CropAspectLocked = cropAspectLockBox.Checked;
            settings.CropAspectPreset = Convert.ToString(cropAspectPresetBox.SelectedItem);
            settings.LastWindowWidth = Width;
            settings.LastWindowHeight = Height;
            settings.Save();
        }

        /// <summary>
        /// During a job the user may veto closing; agreeing signals cancellation and the form
        /// closes without waiting for FFmpeg to stop. Every close that goes ahead saves settings.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (isRunning)
            {
                DialogResult result = MessageBox.Show(this, "FFmpeg is still running. Cancel it and close?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }

                if (runCancellation != null)
                {
                    runCancellation.Cancel();
                }
            }

            SaveSettings();
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // Runs once the window is visible: the splitter is sized for the real client width,
            // then any startup file is loaded; clearing the path keeps a later Shown event from
            // loading it again.
            ConfigureSplitter();
            if (!string.IsNullOrEmpty(startupVideoPath))
            {
                LoadVideo(startupVideoPath);
                startupVideoPath = string.Empty;
            }
        }

        /// <summary>
        /// Places the splitter so the controls pane gets about 370 pixels, bounded by both panels'
        /// minimum sizes. For a split width of 1180, destination = max(360, 1180 - 370) = 810 and
        /// the upper limit is 1180 - 8 - 320 = 852, so the splitter goes to 810. Widths of 720 or
        /// less keep the default distance. All failures are swallowed, since SplitContainer setters
        /// throw when the requested sizes do not fit the current width.
        /// </summary>
        private void ConfigureSplitter()
        {
            try
            {
                mainSplit.Panel1MinSize = 360;
                mainSplit.Panel2MinSize = 320;
                if (mainSplit.Width > 720)
                {
                    int workableSideWidth = 370;
                    int destination = Math.Max(mainSplit.Panel1MinSize, mainSplit.Width - workableSideWidth);
                    int maximumDestination = mainSplit.Width - mainSplit.SplitterWidth - mainSplit.Panel2MinSize;
                    if (destination > maximumDestination)
                    {
                        destination = maximumDestination;
                    }
                    if (destination >= mainSplit.Panel1MinSize && destination <= maximumDestination)
                    {
                        mainSplit.SplitterDistance = destination;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the notice link 12 pixels from the right edge but at least 120 pixels right of the
        /// info label's left edge, centred vertically; the label then fills the gap minus a
        /// 12-pixel margin, never narrower than 40 pixels.
        /// </summary>
        private void TopBar_Resize(object sender, EventArgs e)
        {
            videoInfoLabel.Left = locateFfmpegButton.Right + 16;
            ffmpegNoticeLink.Left = Math.Max(videoInfoLabel.Left + 120, topBar.ClientSize.Width - ffmpegNoticeLink.Width - 12);
            ffmpegNoticeLink.Top = Math.Max(0, (topBar.ClientSize.Height - ffmpegNoticeLink.Height) / 2);
            videoInfoLabel.Width = Math.Max(40, ffmpegNoticeLink.Left - videoInfoLabel.Left - 12);
        }

        private void OpenVideoButton_Click(object sender, EventArgs e)
        {
            // Loading needs both tools, for the probe and for the preview frame, so they are
            // resolved before the dialog opens. The dialog starts in the last input folder when it
            // still exists.
            if (!EnsureTools(true))
            {
                return;
            }

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Video files|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.wmv|All files|*.*";
                dialog.Title = "Open Video";
                if (!string.IsNullOrEmpty(settings.LastInputFolder) && Directory.Exists(settings.LastInputFolder))
                {
                    dialog.InitialDirectory = settings.LastInputFolder;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    LoadVideo(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Any file drop is accepted as a copy; the file type is not checked until LoadVideo probes
        /// it.
        /// </summary>
        private void MainForm_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// Loads only the first dropped path that exists as a file; directories and missing paths
        /// are skipped, and tool resolution runs just before that load.
        /// </summary>
        private void MainForm_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0)
            {
                return;
            }

            for (int i = 0; i < files.Length; i++)
            {
                if (File.Exists(files[i]))
                {
                    if (!EnsureTools(true))
                    {
                        return;
                    }

                    LoadVideo(files[i]);
                    return;
                }
            }
        }

        private void LocateFfmpegButton_Click(object sender, EventArgs e)
        {
            // Logs the chosen paths and saves only when both ffmpeg and ffprobe were located.
            if (PromptForTools())
            {
                AppendLog("FFmpeg: " + ffmpegPath);
                AppendLog("FFprobe: " + ffprobePath);
                SaveSettings();
            }
        }

        /// <summary>
        /// Shows a fixed licensing notice for the FFmpeg binaries in a message box; nothing else
        /// depends on it.
        /// </summary>
        private void FfmpegNoticeLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string notice = "CropBox Lab can bundle FFmpeg and ffprobe for convenience.\n\nFFmpeg is licensed under LGPL v2.1+ for most files, but some optional parts and external libraries can change the license of a given build. Review the FFmpeg legal page and the license terms for any binary you redistribute.\n\nOfficial references:\nhttps://ffmpeg.org/legal.html\nhttps://ffmpeg.org/doxygen/trunk/md_LICENSE.html";
            MessageBox.Show(this, notice, "FFmpeg Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void LoadVideo(string path)
        {
            // Any exception from probing, frame extraction or image loading falls through to the
            // catch, which resets all video state and disables the controls, so a failed load
            // never leaves a half-loaded video behind.
            try
            {
                AppendLog("Probing: " + path);
                currentVideo = VideoProbe.Probe(ffprobePath, path);
                currentInputPath = path;
                settings.LastInputFolder = Path.GetDirectoryName(path);
                // A previously used output folder wins; only without one does the output default
                // to the source file's folder.
                string initialOutputFolder = !string.IsNullOrEmpty(settings.LastOutputFolder)
                    ? settings.LastOutputFolder
                    : Path.GetDirectoryName(path);
                outputFolderBox.Text = initialOutputFolder;
                // The suggested name is the source name plus -edited.mp4, so clip.mov suggests
                // clip-edited.mp4.
                outputFileNameBox.Text = Path.GetFileNameWithoutExtension(path) + "-edited.mp4";

                // A GUID in the name keeps each extraction's file distinct in the temp folder; the
                // finally block deletes it whether extraction and loading succeed or not.
                string tempFrame = Path.Combine(Path.GetTempPath(), "TinyVideoCropperLab-" + Guid.NewGuid().ToString("N") + ".png");
                string extractFailure;
                Image frame;
                try
                {
                    if (!FfmpegRunner.CreatePreviewFrame(ffmpegPath, path, tempFrame, currentVideo.DurationSeconds, out extractFailure))
                    {
                        throw new InvalidOperationException("Unable to create preview frame: " + extractFailure);
                    }

                    frame = LoadImageUnlocked(tempFrame);
                }
                finally
                {
                    TryDelete(tempFrame);
                }

                // From here on the frame's own size defines the coordinate space, which can differ
                // from the probed dimensions when rotation metadata changes the display
                // orientation, as the rotation note below reports.
                processingWidth = frame.Width;
                processingHeight = frame.Height;
                videoPreview.SetVideo(frame, processingWidth, processingHeight);
                trimRangeControl.DurationSeconds = currentVideo.DurationSeconds;
                // The trim boxes are blanked and the range set to the whole clip under the guard,
                // so these writes do not feed back into each other; a zero or unknown duration
                // gives a 0 to 0 range.
                updatingTrimControls = true;
                startTimeBox.Text = string.Empty;
                endTimeBox.Text = string.Empty;
                trimRangeControl.SetRange(0.0, currentVideo.DurationSeconds > 0 ? currentVideo.DurationSeconds : 0.0, false);
                updatingTrimControls = false;

                // After enabling controls, the inputs are bounded to the new frame, an active
                // aspect lock is applied to whatever crop the preview now holds, and the duration
                // label is refreshed for the new clip.
                SetVideoControlsEnabled(true);
                ConfigureVideoDependentInputs();
                RefreshCropAspectState(true);
                UpdateTrimDuration();

                string rotationNote = currentVideo.Rotation != 0 ? " Rotation detected; crop preview uses FFmpeg's display orientation." : string.Empty;
                videoInfoLabel.Text = currentVideo.DisplayText + " | Preview " + processingWidth.ToString(CultureInfo.InvariantCulture)
                    + "x" + processingHeight.ToString(CultureInfo.InvariantCulture) + "." + rotationNote;
                AppendLog("Loaded: " + currentVideo.DisplayText);
                if (currentVideo.Rotation != 0)
                {
                    AppendLog("Rotation metadata detected: " + currentVideo.Rotation.ToString(CultureInfo.InvariantCulture) + " degrees.");
                }
            }
            catch (Exception ex)
            {
                // Returns to the same no-video state the form starts in; the error is both logged
                // and shown.
                currentVideo = null;
                currentInputPath = string.Empty;
                processingWidth = 0;
                processingHeight = 0;
                videoPreview.ClearVideo();
                SetVideoControlsEnabled(false);
                videoInfoLabel.Text = "No video loaded";
                AppendLog("ERROR: " + ex.Message);
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the decoded image into a new Bitmap so the returned image holds no link to the
        /// stream or file; GDI+ images created from a stream need that stream for their lifetime,
        /// and the copy lets the temporary PNG be deleted straight away.
        /// </summary>
        private static Image LoadImageUnlocked(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (Image source = Image.FromStream(stream))
            {
                return new Bitmap(source);
            }
        }

        /// <summary>
        /// Best-effort delete used for the preview frame; a missing file is skipped and any
        /// exception is ignored.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Temporary file cleanup failure has no user impact.
            }
        }

        /// <summary>
        /// Caps each crop box at the frame size and zeroes all four, then raises the resize ceiling
        /// to 100000 and sets the resize boxes to the frame size passed through CropBox.MakeEven,
        /// kept at or above their minimum of 2. Both blocks run under their guards so no change
        /// handler reacts.
        /// </summary>
        private void ConfigureVideoDependentInputs()
        {
            updatingCropControls = true;
            SetNumericMax(cropXBox, processingWidth);
            SetNumericMax(cropYBox, processingHeight);
            SetNumericMax(cropWidthBox, processingWidth);
            SetNumericMax(cropHeightBox, processingHeight);
            cropXBox.Value = 0;
            cropYBox.Value = 0;
            cropWidthBox.Value = 0;
            cropHeightBox.Value = 0;
            updatingCropControls = false;

            updatingResizeControls = true;
            SetNumericMax(resizeWidthBox, 100000);
            SetNumericMax(resizeHeightBox, 100000);
            resizeWidthBox.Value = Math.Max(resizeWidthBox.Minimum, CropBox.MakeEven(processingWidth));
            resizeHeightBox.Value = Math.Max(resizeHeightBox.Minimum, CropBox.MakeEven(processingHeight));
            updatingResizeControls = false;
        }

        /// <summary>
        /// Even with enabled true, the resize dimensions stay disabled while Keep original size is
        /// checked, and Run stays disabled during a job.
        /// </summary>
        private void SetVideoControlsEnabled(bool enabled)
        {
            cropXBox.Enabled = enabled;
            cropYBox.Enabled = enabled;
            cropWidthBox.Enabled = enabled;
            cropHeightBox.Enabled = enabled;
            cropAspectLockBox.Enabled = enabled;
            cropAspectPresetBox.Enabled = enabled;
            startTimeBox.Enabled = enabled;
            endTimeBox.Enabled = enabled;
            trimRangeControl.Enabled = enabled;
            keepOriginalSizeBox.Enabled = enabled;
            keepAspectRatioBox.Enabled = enabled;
            resizeWidthBox.Enabled = enabled && !keepOriginalSizeBox.Checked;
            resizeHeightBox.Enabled = enabled && !keepOriginalSizeBox.Checked;
            runButton.Enabled = enabled && !isRunning;
        }

        /// <summary>
        /// Lowers the current value before the maximum so the box never holds a value above its
        /// limit; negative maxima become 0. A box at 1920 given a maximum of 1280 first drops to
        /// 1280 and then gets the new limit.
        /// </summary>
        private static void SetNumericMax(NumericUpDown box, int maximum)
        {
            decimal safeMaximum = Math.Max(0, maximum);
            if (box.Value > safeMaximum)
            {
                box.Value = safeMaximum;
            }
            box.Maximum = safeMaximum;
        }

        /// <summary>
        /// Preview-to-boxes direction of the crop sync; values outside a box's range are clamped by
        /// SetNumericValue, and the guard stops CropNumeric_ValueChanged from sending them back to
        /// the preview.
        /// </summary>
        private void VideoPreview_CropChanged(object sender, EventArgs e)
        {
            if (updatingCropControls)
            {
                return;
            }

            CropBox crop = videoPreview.Crop;
            updatingCropControls = true;
            SetNumericValue(cropXBox, crop.X);
            SetNumericValue(cropYBox, crop.Y);
            SetNumericValue(cropWidthBox, crop.Width);
            SetNumericValue(cropHeightBox, crop.Height);
            updatingCropControls = false;
        }

        /// <summary>
        /// Boxes-to-preview direction. With the aspect lock on, only a width or height edit
        /// reshapes the box, using the edited side as the driver; X and Y edits only move it. The
        /// result is clamped to the frame, written back to all four boxes under the guard, then
        /// pushed to the preview.
        /// </summary>
        private void CropNumeric_ValueChanged(object sender, EventArgs e)
        {
            if (updatingCropControls || processingWidth <= 0 || processingHeight <= 0)
            {
                return;
            }

            CropBox crop = new CropBox((int)cropXBox.Value, (int)cropYBox.Value, (int)cropWidthBox.Value, (int)cropHeightBox.Value);
            if (cropAspectLockBox.Checked)
            {
                bool widthDriven = ReferenceEquals(sender, cropWidthBox);
                bool heightDriven = ReferenceEquals(sender, cropHeightBox);
                if (widthDriven || heightDriven)
                {
                    crop = ApplyCropAspectLock(crop, widthDriven);
                }
            }

            crop.Clamp(processingWidth, processingHeight);
            updatingCropControls = true;
            SetNumericValue(cropXBox, crop.X);
            SetNumericValue(cropYBox, crop.Y);
            SetNumericValue(cropWidthBox, crop.Width);
            SetNumericValue(cropHeightBox, crop.Height);
            updatingCropControls = false;
            videoPreview.SetCrop(crop, false);
        }

        /// <summary>
        /// Clamps into the box's range before assigning, since NumericUpDown throws on out-of-range
        /// values, and skips the write when the value is already equal.
        /// </summary>
        private static void SetNumericValue(NumericUpDown box, int value)
        {
            decimal safe = Math.Max(box.Minimum, Math.Min(box.Maximum, value));
            if (box.Value != safe)
            {
                box.Value = safe;
            }
        }

        /// <summary>
        /// User edits resync the range control; code-driven writes skip that step, but the duration
        /// label is refreshed in both cases.
        /// </summary>
        private void TrimTextBox_TextChanged(object sender, EventArgs e)
        {
            if (!updatingTrimControls)
            {
                SyncTrimRangeFromText();
            }
            UpdateTrimDuration();
        }

        /// <summary>
        /// Range-to-text direction; the guard keeps TrimTextBox_TextChanged from parsing the
        /// formatted times back into the range control.
        /// </summary>
        private void TrimRangeControl_RangeChanged(object sender, EventArgs e)
        {
            if (updatingTrimControls)
            {
                return;
            }

            updatingTrimControls = true;
            startTimeBox.Text = VideoInfo.FormatTime(trimRangeControl.StartSeconds);
            endTimeBox.Text = VideoInfo.FormatTime(trimRangeControl.EndSeconds);
            updatingTrimControls = false;
            UpdateTrimDuration();
        }

        /// <summary>
        /// Derives the label from the text boxes alone. A missing start counts as 0 and a missing
        /// end as the clip's end when the duration is known. For a 120-second clip, start 10 with
        /// an empty end gives a 110-second span; start 0 and end 120 reads as the full clip within
        /// a 0.0001-second tolerance; an end at or before the start reads as invalid.
        /// </summary>
        private void UpdateTrimDuration()
        {
            double start;
            double end;
            bool hasStart = TryParseTimeInput(startTimeBox.Text, out start);
            bool hasEnd = TryParseTimeInput(endTimeBox.Text, out end);
            double duration = currentVideo == null ? 0 : currentVideo.DurationSeconds;

            if (!hasStart && !hasEnd)
            {
                trimDurationLabel.Text = duration > 0
                    ? "Duration: " + VideoInfo.FormatTime(duration) + " (full clip)"
                    : "Duration: full clip";
                return;
            }

            if (!hasStart)
            {
                start = 0;
            }

            if (!hasEnd && duration > 0)
            {
                end = duration;
                hasEnd = true;
            }

            if (duration > 0 && hasStart && hasEnd && start <= 0.0001 && end >= duration - 0.0001)
            {
                trimDurationLabel.Text = "Duration: " + VideoInfo.FormatTime(duration) + " (full clip)";
                return;
            }

            if (hasEnd && end > start)
            {
                trimDurationLabel.Text = "Duration: " + VideoInfo.FormatTime(end - start);
            }
            else
            {
                trimDurationLabel.Text = "Duration: invalid trim";
            }
        }

        /// <summary>
        /// Pushes typed times into the range control, filling a missing start with 0 and a missing
        /// end with the clip duration; when neither box parses, the range control is left where it
        /// was.
        /// </summary>
        private void SyncTrimRangeFromText()
        {
            if (currentVideo == null)
            {
                return;
            }

            double start;
            double end;
            bool hasStart = TryParseTimeInput(startTimeBox.Text, out start);
            bool hasEnd = TryParseTimeInput(endTimeBox.Text, out end);
            if (!hasStart && !hasEnd)
            {
                return;
            }
            if (!hasStart)
            {
                start = 0;
            }
            if (!hasEnd)
            {
                end = currentVideo.DurationSeconds;
            }

            updatingTrimControls = true;
            trimRangeControl.SetRange(start, end, false);
            updatingTrimControls = false;
        }

        /// <summary>
        /// Accepts plain seconds, M:SS or H:MM:SS with invariant-culture numbers, where only the
        /// last field may be fractional. "90", "1:30" and "0:01:30" all give 90, "1:02:03.5" gives
        /// 3723.5, and a negative total such as "-1:30" (-30) is rejected. Empty text returns false
        /// with seconds at 0.
        /// </summary>
        private static bool TryParseTimeInput(string text, out double seconds)
        {
            seconds = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            text = text.Trim();

            double numeric;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out numeric))
            {
                seconds = numeric;
                return seconds >= 0;
            }

            string[] parts = text.Split(':');
            double minutes;
            double innerSeconds;
            if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out innerSeconds))
            {
                seconds = minutes * 60.0 + innerSeconds;
                return seconds >= 0;
            }

            double hours;
            if (parts.Length == 3 && double.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out hours) && double.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes) && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out innerSeconds))
            {
                seconds = hours * 3600.0 + minutes * 60.0 + innerSeconds;
                return seconds >= 0;
            }

            return false;
        }

        /// <summary>
        /// The resize boxes are enabled only when a video is loaded and the box is unchecked;
        /// checking it again resets both to the frame size passed through CropBox.MakeEven.
        /// </summary>
        private void KeepOriginalSizeBox_CheckedChanged(object sender, EventArgs e)
        {
            bool enabled = !keepOriginalSizeBox.Checked && currentVideo != null;
            resizeWidthBox.Enabled = enabled;
            resizeHeightBox.Enabled = enabled;
            if (keepOriginalSizeBox.Checked && processingWidth > 0 && processingHeight > 0)
            {
                updatingResizeControls = true;
                SetNumericValue(resizeWidthBox, CropBox.MakeEven(processingWidth));
                SetNumericValue(resizeHeightBox, CropBox.MakeEven(processingHeight));
                updatingResizeControls = false;
            }
        }

        /// <summary>
        /// Stores the choice in settings immediately, but only while a video is loaded;
        /// SaveSettings writes the same value again on save.
        /// </summary>
        private void KeepAspectRatioBox_CheckedChanged(object sender, EventArgs e)
        {
            if (processingWidth > 0 && processingHeight > 0)
            {
                settings.KeepAspectRatio = keepAspectRatioBox.Checked;
            }
        }

        /// <summary>
        /// Keeps the height proportional to the frame when the width changes. For a 1920x1080
        /// frame, width 1280 gives 1280 * 1080 / 1920 = 720 before CropBox.MakeEven, floored at 2.
        /// The guard stops the height handler from recalculating the width in turn.
        /// </summary>
        private void ResizeWidthBox_ValueChanged(object sender, EventArgs e)
        {
            if (updatingResizeControls || !keepAspectRatioBox.Checked || processingWidth <= 0 || processingHeight <= 0)
            {
                return;
            }

            updatingResizeControls = true;
            int newHeight = CropBox.MakeEven((int)Math.Round((double)resizeWidthBox.Value * processingHeight / processingWidth));
            SetNumericValue(resizeHeightBox, Math.Max(2, newHeight));
            updatingResizeControls = false;
        }

        /// <summary>
        /// Mirror of the width handler: for a 1920x1080 frame, height 480 gives 480 * 1920 / 1080 =
        /// 853.33, rounded to 853 and passed through CropBox.MakeEven, with 2 as the floor.
        /// </summary>
        private void ResizeHeightBox_ValueChanged(object sender, EventArgs e)
        {
            if (updatingResizeControls || !keepAspectRatioBox.Checked || processingWidth <= 0 || processingHeight <= 0)
            {
                return;
            }

            updatingResizeControls = true;
            int newWidth = CropBox.MakeEven((int)Math.Round((double)resizeHeightBox.Value * processingWidth / processingHeight));
            SetNumericValue(resizeWidthBox, Math.Max(2, newWidth));
            updatingResizeControls = false;
        }

        /// <summary>
        /// The chosen folder is stored in settings right away as well as in the box.
        /// </summary>
        private void BrowseOutputFolderButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose Output Folder";
                if (!string.IsNullOrEmpty(outputFolderBox.Text) && Directory.Exists(outputFolderBox.Text))
                {
                    dialog.SelectedPath = outputFolderBox.Text;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    outputFolderBox.Text = dialog.SelectedPath;
                    settings.LastOutputFolder = dialog.SelectedPath;
                }
            }
        }

        private void AudioBox_CheckedChanged(object sender, EventArgs e)
        {
            UpdateAudioControls();
        }

        /// <summary>
        /// Remove audio takes precedence: it clears Copy audio and keeps it disabled until Remove
        /// audio is unchecked.
        /// </summary>
        private void UpdateAudioControls()
        {
            if (removeAudioBox.Checked && copyAudioBox.Checked)
            {
                copyAudioBox.Checked = false;
            }
            copyAudioBox.Enabled = !removeAudioBox.Checked;
        }

        private void CropAspectSettingChanged(object sender, EventArgs e)
        {
            if (updatingCropAspectControls)
            {
                return;
            }

            RefreshCropAspectState(true);
        }

        /// <summary>
        /// Publishes the current ratio to the preview, where 0 means unlocked. When asked to, and a
        /// non-empty crop exists, it reshapes that crop to the ratio with its width as the driver,
        /// clamps it to the frame, and writes it to the preview and the numeric boxes under the
        /// crop guard. Startup passes false because no video is loaded yet.
        /// </summary>
        private void RefreshCropAspectState(bool adjustCurrentCrop)
        {
            double ratio = GetCropAspectRatio();
            videoPreview.CropAspectLocked = ratio > 0 && cropAspectLockBox.Checked;
            videoPreview.CropAspectRatio = ratio;

            if (!adjustCurrentCrop || !videoPreview.HasVideo || ratio <= 0)
            {
                return;
            }

            CropBox current = videoPreview.Crop;
            if (current.IsEmpty)
            {
                return;
            }

            CropBox locked = ApplyCropAspectLock(current, true);
            locked.Clamp(processingWidth, processingHeight);
            updatingCropControls = true;
            videoPreview.SetCrop(locked, false);
            SetNumericValue(cropXBox, locked.X);
            SetNumericValue(cropYBox, locked.Y);
            SetNumericValue(cropWidthBox, locked.Width);
            SetNumericValue(cropHeightBox, locked.Height);
            updatingCropControls = false;
        }

        /// <summary>
        /// Returns width divided by height for the selected preset, or 0 when the lock is off, the
        /// preset is Free or unknown, or Source is chosen without a loaded video. Source uses the
        /// probed dimensions rather than the preview frame's size.
        /// </summary>
        private double GetCropAspectRatio()
        {
            if (!cropAspectLockBox.Checked)
            {
                return 0;
            }

            string preset = Convert.ToString(cropAspectPresetBox.SelectedItem);
            if (string.Equals(preset, "Source", StringComparison.OrdinalIgnoreCase) && currentVideo != null && currentVideo.Height > 0)
            {
                return (double)currentVideo.Width / currentVideo.Height;
            }
            if (string.Equals(preset, "16:9", StringComparison.OrdinalIgnoreCase))
            {
                return 16.0 / 9.0;
            }
            if (string.Equals(preset, "9:16", StringComparison.OrdinalIgnoreCase))
            {
                return 9.0 / 16.0;
            }
            if (string.Equals(preset, "4:3", StringComparison.OrdinalIgnoreCase))
            {
                return 4.0 / 3.0;
            }
            if (string.Equals(preset, "3:4", StringComparison.OrdinalIgnoreCase))
            {
                return 3.0 / 4.0;
            }
            if (string.Equals(preset, "1:1", StringComparison.OrdinalIgnoreCase))
            {
                return 1.0;
            }
            return 0;
        }

        /// <summary>
        /// Recomputes one side from the other, never below 2, and keeps the box centred where it
        /// was; it does not clamp, so callers clamp afterwards. Width-driven at 16:9, a width of
        /// 640 gives a height of 360 before CropBox.MakeEven. A 400x300 box at (100,100) has centre
        /// (300,250), so a 400-high result lands at y = 250 - 200 = 50. Without a ratio or with an
        /// empty crop, crop.Clone() is returned, or a new CropBox when crop is null.
        /// </summary>
        private CropBox ApplyCropAspectLock(CropBox crop, bool widthDriven)
        {
            double ratio = GetCropAspectRatio();
            if (ratio <= 0 || crop == null || crop.IsEmpty)
            {
                return crop == null ? new CropBox() : crop.Clone();
            }

            int width = crop.Width;
            int height = crop.Height;
            if (widthDriven)
            {
                height = CropBox.MakeEven((int)Math.Round(width / ratio));
            }
            else
            {
                width = CropBox.MakeEven((int)Math.Round(height * ratio));
            }

            if (width < 2)
            {
                width = 2;
            }
            if (height < 2)
            {
                height = 2;
            }

            double centerX = crop.X + crop.Width / 2.0;
            double centerY = crop.Y + crop.Height / 2.0;
            int x = (int)Math.Round(centerX - width / 2.0);
            int y = (int)Math.Round(centerY - height / 2.0);

            return new CropBox(x, y, width, height);
        }

        /// <summary>
        /// Checks run in sequence before anything launches: a loaded video, resolved tools, a valid
        /// output path that is not the source file (compared as full paths ignoring case), a
        /// decision about an existing file, a command that builds, and at least one operation. Only
        /// then are settings saved and the job awaited.
        /// </summary>
        private async void RunButton_Click(object sender, EventArgs e)
        {
            if (currentVideo == null || string.IsNullOrEmpty(currentInputPath))
            {
                MessageBox.Show(this, "Open a video first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!EnsureTools(true))
            {
                return;
            }

            string outputPath;
            try
            {
                outputPath = ResolveOutputPath();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.Equals(Path.GetFullPath(outputPath), Path.GetFullPath(currentInputPath), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "The output path cannot be the source video path.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            outputPath = ResolveExistingOutput(outputPath);
            if (string.IsNullOrEmpty(outputPath))
            {
                return;
            }

            FfmpegOptions options = BuildOptions(outputPath);
            FfmpegCommand command;
            try
            {
                command = FfmpegRunner.BuildCommand(options);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // With no crop, trim, resize or audio removal selected nothing is encoded, and
            // settings are not saved either.
            if (!command.HasOperations)
            {
                MessageBox.Show(this, "No crop, trim, resize, or audio-removal operation was selected, so no re-encode was run.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SaveSettings();
            lastOutputPath = outputPath;
            AppendLog(string.Empty);
            AppendLog("FFmpeg command:");
            AppendLog(command.CommandLine);
            AppendLog(string.Empty);
            SetRunningState(true);
            runCancellation = new CancellationTokenSource();
            // Starts at -1 so a run that throws reaches neither the success nor the failure branch
            // below.
            int ffmpegExitCode = -1;
            try
            {
                ffmpegExitCode = await FfmpegRunner.RunAsync(command, currentVideo.DurationSeconds, AppendLogThreadSafe, SetProgressThreadSafe, runCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Logged once below, as every canceled run is.
            }
            catch (Exception ex)
            {
                AppendLog("ERROR: " + ex.Message);
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs in every case, restoring the buttons and zeroing the progress bar before
                // the outcome is reported.
                SetRunningState(false);
            }

            // The token source belongs to this run only, so a cancel from the button or from
            // closing is reported here once, whatever the exit code.
            if (runCancellation != null && runCancellation.IsCancellationRequested)
            {
                AppendLog("Canceled.");
                return;
            }

            // The bar is filled after SetRunningState has zeroed it; an exit code below zero
            // produces no message here.
            if (ffmpegExitCode == 0)
            {
                progressBar.Value = progressBar.Maximum;
                AppendLog("Done: " + outputPath);
                MessageBox.Show(this, "Export complete.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (ffmpegExitCode > 0)
            {
                AppendLog("FFmpeg failed with exit code " + ffmpegExitCode.ToString(CultureInfo.InvariantCulture) + ".");
                MessageBox.Show(this, "FFmpeg failed. See the log for details.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Trim times are passed as raw text, and the crop comes from the preview control rather
        /// than the numeric boxes; cropping is requested only when the preview holds a video and a
        /// non-empty crop.
        /// </summary>
        private FfmpegOptions BuildOptions(string outputPath)
        {
            return new FfmpegOptions
            {
                FfmpegPath = ffmpegPath,
                InputPath = currentInputPath,
                OutputPath = outputPath,
                StartTime = startTimeBox.Text,
                EndTime = endTimeBox.Text,
                SourceDurationSeconds = currentVideo != null ? currentVideo.DurationSeconds : 0,
                UseCrop = videoPreview.HasVideo && !videoPreview.Crop.IsEmpty,
                Crop = videoPreview.Crop,
                ResizeEnabled = !keepOriginalSizeBox.Checked,
                ResizeWidth = (int)resizeWidthBox.Value,
                ResizeHeight = (int)resizeHeightBox.Value,
                CopyAudio = copyAudioBox.Checked,
                RemoveAudio = removeAudioBox.Checked,
                Crf = (int)crfBox.Value,
                Preset = Convert.ToString(presetBox.SelectedItem),
                VideoWidth = processingWidth,
                VideoHeight = processingHeight
            };
        }

        /// <summary>
        /// Builds the target from the folder and filename boxes, creating the folder when it is
        /// missing. An empty name becomes the source name plus -edited.mp4, a name without
        /// extension gets .mp4, and any other extension asks first: declining turns "out.mov" into
        /// "out.mp4". Exceptions, including from CreateDirectory, are shown by the caller.
        /// </summary>
        private string ResolveOutputPath()
        {
            string folder = outputFolderBox.Text.Trim();
            if (string.IsNullOrEmpty(folder))
            {
                throw new InvalidOperationException("Choose an output folder.");
            }
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            string filename = outputFileNameBox.Text.Trim();
            if (string.IsNullOrEmpty(filename))
            {
                filename = Path.GetFileNameWithoutExtension(currentInputPath) + "-edited.mp4";
            }
            if (string.IsNullOrEmpty(Path.GetExtension(filename)))
            {
                filename += ".mp4";
            }
            string extension = Path.GetExtension(filename);
            if (!string.Equals(extension, ".mp4", StringComparison.OrdinalIgnoreCase))
            {
                DialogResult result = MessageBox.Show(this, "The safest default output format is .mp4. Continue with " + extension + "?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result != DialogResult.Yes)
                {
                    filename = Path.ChangeExtension(filename, ".mp4");
                }
            }

            return Path.Combine(folder, filename);
        }

        /// <summary>
        /// Returns the path to use, or an empty string when the user stops. Choosing No tries
        /// numbered siblings from 001 upward, so clip-edited.mp4 becomes clip-edited-001.mp4, then
        /// -002 and so on up to 9999, and the chosen name is written back to the filename box.
        /// </summary>
        private string ResolveExistingOutput(string path)
        {
            if (!File.Exists(path))
            {
                return path;
            }

            DialogResult result = MessageBox.Show(this, "Output file already exists. Yes overwrites it, No adds a numeric suffix, Cancel stops.", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (result == DialogResult.Cancel)
            {
                return string.Empty;
            }
            if (result == DialogResult.Yes)
            {
                return path;
            }

            string folder = Path.GetDirectoryName(path);
            string baseName = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            for (int i = 1; i < 10000; i++)
            {
                string candidate = Path.Combine(folder, baseName + "-" + i.ToString("000", CultureInfo.InvariantCulture) + extension);
                if (!File.Exists(candidate))
                {
                    outputFileNameBox.Text = Path.GetFileName(candidate);
                    return candidate;
                }
            }

            MessageBox.Show(this, "Could not find an unused output filename.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return string.Empty;
        }

        /// <summary>
        /// Only signals the token; the run handler logs the outcome and restores the controls once
        /// RunAsync returns.
        /// </summary>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            if (runCancellation != null)
            {
                AppendLog("Cancel requested.");
                runCancellation.Cancel();
            }
        }

        /// <summary>
        /// Prefers the folder box; the directory of the last export is used only when the box is
        /// empty. Shell execution opens the folder in the system file browser instead of running
        /// it.
        /// </summary>
        private void OpenOutputFolderButton_Click(object sender, EventArgs e)
        {
            string folder = outputFolderBox.Text.Trim();
            if (string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(lastOutputPath))
            {
                folder = Path.GetDirectoryName(lastOutputPath);
            }
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                MessageBox.Show(this, "No output folder exists yet.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = folder;
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);
        }

        /// <summary>
        /// Used at both ends of a run; Run is re-enabled only while a video is loaded, and the bar
        /// is reset to 0 each time.
        /// </summary>
        private void SetRunningState(bool running)
        {
            isRunning = running;
            runButton.Enabled = !running && currentVideo != null;
            cancelButton.Enabled = running;
            openVideoButton.Enabled = !running;
            locateFfmpegButton.Enabled = !running;
            progressBar.Value = 0;
        }

        /// <summary>
        /// The resolver's out values are written straight into the tool path fields on every call
        /// and, on success, mirrored into settings. With promptIfMissing the user may locate the
        /// tools by hand; declining returns false.
        /// </summary>
        private bool EnsureTools(bool promptIfMissing)
        {
            string error;
            if (FfmpegRunner.TryResolveTools(settings, out ffmpegPath, out ffprobePath, out error))
            {
                settings.FfmpegPath = ffmpegPath;
                settings.FfprobePath = ffprobePath;
                return true;
            }

            AppendLog(error);
            if (!promptIfMissing)
            {
                return false;
            }

            DialogResult result = MessageBox.Show(this, error + Environment.NewLine + Environment.NewLine + "Locate ffmpeg.exe now?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return false;
            }

            return PromptForTools();
        }

        /// <summary>
        /// Same resolution as EnsureTools, used at startup, with the outcome logged and no prompt.
        /// </summary>
        private void TryResolveToolsQuietly()
        {
            string error;
            if (FfmpegRunner.TryResolveTools(settings, out ffmpegPath, out ffprobePath, out error))
            {
                AppendLog("FFmpeg detected: " + ffmpegPath);
                AppendLog("FFprobe detected: " + ffprobePath);
            }
            else
            {
                AppendLog(error);
            }
        }

        /// <summary>
        /// Asks for ffmpeg.exe first, starting in the folder of the stored path, which may name
        /// either the executable or a folder. An ffprobe.exe beside the chosen file is taken
        /// without asking; otherwise a second dialog opens in that folder. Canceling either dialog
        /// returns false; on success both paths are stored and saved.
        /// </summary>
        private bool PromptForTools()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Locate ffmpeg.exe";
                dialog.Filter = "ffmpeg.exe|ffmpeg.exe|Executables|*.exe|All files|*.*";
                if (!string.IsNullOrEmpty(settings.FfmpegPath))
                {
                    string folder = File.Exists(settings.FfmpegPath) ? Path.GetDirectoryName(settings.FfmpegPath) : settings.FfmpegPath;
                    if (Directory.Exists(folder))
                    {
                        dialog.InitialDirectory = folder;
                    }
                }

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }
                ffmpegPath = dialog.FileName;
            }

            string siblingProbe = Path.Combine(Path.GetDirectoryName(ffmpegPath), "ffprobe.exe");
            if (File.Exists(siblingProbe))
            {
                ffprobePath = siblingProbe;
            }
            else
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = "Locate ffprobe.exe";
                    dialog.Filter = "ffprobe.exe|ffprobe.exe|Executables|*.exe|All files|*.*";
                    dialog.InitialDirectory = Path.GetDirectoryName(ffmpegPath);
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return false;
                    }
                    ffprobePath = dialog.FileName;
                }
            }

            settings.FfmpegPath = ffmpegPath;
            settings.FfprobePath = ffprobePath;
            SaveSettings();
            return true;
        }

        /// <summary>
        /// Log callback handed to RunAsync; calls from another thread are queued to the UI thread
        /// with BeginInvoke without waiting, and calls after the form is disposed are dropped.
        /// </summary>
        private void AppendLogThreadSafe(string text)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(delegate { AppendLog(text); }));
                return;
            }
            AppendLog(text);
        }

        /// <summary>
        /// Appends one line; null is logged as an empty line.
        /// </summary>
        private void AppendLog(string text)
        {
            logTextBox.AppendText((text ?? string.Empty) + Environment.NewLine);
        }

        /// <summary>
        /// Progress counterpart of AppendLogThreadSafe, with the same marshalling and disposal
        /// check.
        /// </summary>
        private void SetProgressThreadSafe(double value)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(delegate { SetProgress(value); }));
                return;
            }
            SetProgress(value);
        }

        /// <summary>
        /// Maps a 0 to 1 fraction onto the bar's 0 to 1000 scale and clamps it, so 0.4567 becomes
        /// 457 and anything above 1 shows as full.
        /// </summary>
        private void SetProgress(double value)
        {
            int scaled = (int)Math.Round(value * progressBar.Maximum);
            progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, scaled));
        }

        /// <summary>
        /// Builds the whole layout in code: a three-row root table with a 54-pixel top bar, the
        /// preview and controls split in the middle, and a 190-pixel bottom area with the progress
        /// bar above the log. The controls pane is a two-column table filled by the Add helpers
        /// through a shared row counter, so the call order is the on-screen order. The split keeps
        /// the controls panel's size fixed when the form resizes.
        /// </summary>
        private void InitializeComponent()
        {
            rootLayout = new TableLayoutPanel();
            topBar = new Panel();
            openVideoButton = new Button();
            locateFfmpegButton = new Button();
            videoInfoLabel = new Label();
            ffmpegNoticeLink = new LinkLabel();
            mainSplit = new SplitContainer();
            videoPreview = new VideoPreviewControl();
            controlsPanel = new Panel();
            controlsLayout = new TableLayoutPanel();
            appToolTip = new ToolTip();
            cropXBox = CreateNumberBox(0, 100000);
            cropYBox = CreateNumberBox(0, 100000);
            cropWidthBox = CreateNumberBox(0, 100000);
            cropHeightBox = CreateNumberBox(0, 100000);
            cropAspectLockBox = new CheckBox();
            cropAspectPresetBox = new ComboBox();
            startTimeBox = new TextBox();
            endTimeBox = new TextBox();
            trimDurationLabel = new Label();
            trimRangeControl = new TrimRangeControl();
            trimRangeControl.Dock = DockStyle.Top;
            trimRangeControl.MinimumSize = new Size(0, 84);
            keepOriginalSizeBox = new CheckBox();
            resizeWidthBox = CreateNumberBox(2, 100000);
            resizeHeightBox = CreateNumberBox(2, 100000);
            keepAspectRatioBox = new CheckBox();
            outputFileNameBox = new TextBox();
            outputFolderBox = new TextBox();
            browseOutputFolderButton = new Button();
            copyAudioBox = new CheckBox();
            removeAudioBox = new CheckBox();
            crfBox = CreateNumberBox(0, 51);
            presetBox = new ComboBox();
            runButton = new Button();
            cancelButton = new Button();
            openOutputFolderButton = new Button();
            progressBar = new ProgressBar();
            logTextBox = new TextBox();
            SuspendLayout();

            Text = "CropBox Lab";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(940, 620);
            BackColor = Color.FromArgb(245, 247, 250);
            AllowDrop = true;

            rootLayout.Dock = DockStyle.Fill;
            rootLayout.ColumnCount = 1;
            rootLayout.RowCount = 3;
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 190));

            topBar.Dock = DockStyle.Fill;
            topBar.BackColor = Color.FromArgb(238, 242, 247);
            topBar.Padding = new Padding(12, 9, 12, 9);
            openVideoButton.Text = "Open Video";
            openVideoButton.Width = 110;
            openVideoButton.Height = 34;
            openVideoButton.Left = 12;
            openVideoButton.Top = 10;
            locateFfmpegButton.Text = "FFmpeg...";
            locateFfmpegButton.Width = 88;
            locateFfmpegButton.Height = 34;
            locateFfmpegButton.Left = openVideoButton.Right + 10;
            locateFfmpegButton.Top = 10;
            videoInfoLabel.AutoSize = false;
            videoInfoLabel.Left = locateFfmpegButton.Right + 16;
            videoInfoLabel.Top = 0;
            videoInfoLabel.Height = 54;
            videoInfoLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            videoInfoLabel.TextAlign = ContentAlignment.MiddleLeft;
            videoInfoLabel.AutoEllipsis = true;
            videoInfoLabel.ForeColor = Color.FromArgb(43, 52, 65);
            videoInfoLabel.Text = "No video loaded";
            ffmpegNoticeLink.AutoSize = true;
            ffmpegNoticeLink.Text = "FFmpeg notice";
            ffmpegNoticeLink.LinkColor = Color.FromArgb(0, 92, 160);
            ffmpegNoticeLink.ActiveLinkColor = Color.FromArgb(0, 92, 160);
            ffmpegNoticeLink.VisitedLinkColor = Color.FromArgb(0, 92, 160);
            ffmpegNoticeLink.Margin = new Padding(0);
            topBar.Controls.Add(openVideoButton);
            topBar.Controls.Add(locateFfmpegButton);
            topBar.Controls.Add(videoInfoLabel);
            topBar.Controls.Add(ffmpegNoticeLink);
            topBar.Resize += TopBar_Resize;

            mainSplit.Dock = DockStyle.Fill;
            mainSplit.SplitterWidth = 8;
            mainSplit.FixedPanel = FixedPanel.Panel2;
            videoPreview.Dock = DockStyle.Fill;
            videoPreview.AllowDrop = true;
            videoPreview.Font = new Font("Segoe UI", 10F);
            mainSplit.Panel1.Controls.Add(videoPreview);

            controlsPanel.Dock = DockStyle.Fill;
            controlsPanel.AutoScroll = true;
            controlsPanel.BackColor = Color.FromArgb(250, 251, 253);
            controlsLayout.Dock = DockStyle.Top;
            controlsLayout.AutoSize = true;
            controlsLayout.ColumnCount = 2;
            controlsLayout.RowCount = 1;
            controlsLayout.Padding = new Padding(12, 10, 12, 16);
            controlsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
            controlsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            int row = 0;
            AddSection("Crop", ref row);
            AddRow("X", cropXBox, ref row);
            AddRow("Y", cropYBox, ref row);
            AddRow("Width", cropWidthBox, ref row);
            AddRow("Height", cropHeightBox, ref row);
            cropAspectLockBox.Text = "Lock crop aspect";
            cropAspectLockBox.AutoSize = true;
            AddFullRow(cropAspectLockBox, ref row);
            cropAspectPresetBox.DropDownStyle = ComboBoxStyle.DropDownList;
            cropAspectPresetBox.Items.AddRange(new object[] { "Free", "Source", "16:9", "9:16", "4:3", "3:4", "1:1" });
            AddRow("Aspect preset", cropAspectPresetBox, ref row);

            AddSection("Trim", ref row);
            AddRow("Start time", startTimeBox, ref row);
            AddRow("End time", endTimeBox, ref row);
            trimDurationLabel.Text = "Duration: full clip";
            trimDurationLabel.AutoSize = true;
            trimDurationLabel.Margin = new Padding(3, 7, 3, 7);
            controlsLayout.Controls.Add(new Label(), 0, row);
            controlsLayout.Controls.Add(trimDurationLabel, 1, row);
            row++;
            trimRangeControl.Height = 84;
            AddFullRow(trimRangeControl, ref row);

            AddSection("Resize", ref row);
            keepOriginalSizeBox.Text = "Keep original size";
            keepOriginalSizeBox.Checked = true;
            AddFullRow(keepOriginalSizeBox, ref row);
            AddRow("Width", resizeWidthBox, ref row);
            AddRow("Height", resizeHeightBox, ref row);
            keepAspectRatioBox.Text = "Keep aspect ratio";
            keepAspectRatioBox.Checked = true;
            AddFullRow(keepAspectRatioBox, ref row);

            AddSection("Output", ref row);
            AddRow("Filename", outputFileNameBox, ref row);
            AddRow("Folder", outputFolderBox, ref row);
            browseOutputFolderButton.Text = "Browse...";
            AddFullRow(browseOutputFolderButton, ref row);

            AddSection("Encode", ref row);
            copyAudioBox.Text = "Copy audio";
            AddFullRow(copyAudioBox, ref row);
            removeAudioBox.Text = "Remove audio";
            AddFullRow(removeAudioBox, ref row);
            AddRow("CRF", crfBox, ref row);
            presetBox.DropDownStyle = ComboBoxStyle.DropDownList;
            presetBox.Items.AddRange(new object[] { "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow" });
            AddRow("Preset", presetBox, ref row);

            FlowLayoutPanel buttonFlow = new FlowLayoutPanel();
            buttonFlow.FlowDirection = FlowDirection.LeftToRight;
            buttonFlow.AutoSize = true;
            buttonFlow.WrapContents = true;
            buttonFlow.Margin = new Padding(0, 8, 0, 0);
            runButton.Text = "Run";
            runButton.Width = 84;
            runButton.Height = 34;
            cancelButton.Text = "Cancel";
            cancelButton.Width = 84;
            cancelButton.Height = 34;
            cancelButton.Enabled = false;
            openOutputFolderButton.Text = "Open Output Folder";
            openOutputFolderButton.Width = 150;
            openOutputFolderButton.Height = 34;
            buttonFlow.Controls.Add(runButton);
            buttonFlow.Controls.Add(cancelButton);
            buttonFlow.Controls.Add(openOutputFolderButton);
            AddFullRow(buttonFlow, ref row);

            controlsPanel.Controls.Add(controlsLayout);
            mainSplit.Panel2.Controls.Add(controlsPanel);

            progressBar.Dock = DockStyle.Top;
            progressBar.Height = 16;
            progressBar.Minimum = 0;
            progressBar.Maximum = 1000;
            logTextBox.Dock = DockStyle.Fill;
            logTextBox.Multiline = true;
            logTextBox.ScrollBars = ScrollBars.Vertical;
            logTextBox.ReadOnly = true;
            logTextBox.Font = new Font("Consolas", 9F);
            logTextBox.BackColor = Color.FromArgb(18, 22, 28);
            logTextBox.ForeColor = Color.FromArgb(219, 229, 241);
            logTextBox.BorderStyle = BorderStyle.None;
            Panel bottomPanel = new Panel();
            bottomPanel.Dock = DockStyle.Fill;
            bottomPanel.Padding = new Padding(0);
            bottomPanel.Controls.Add(logTextBox);
            bottomPanel.Controls.Add(progressBar);

            rootLayout.Controls.Add(topBar, 0, 0);
            rootLayout.Controls.Add(mainSplit, 0, 1);
            rootLayout.Controls.Add(bottomPanel, 0, 2);
            Controls.Add(rootLayout);

            appToolTip.AutoPopDelay = 8000;
            appToolTip.InitialDelay = 350;
            appToolTip.ReshowDelay = 100;
            appToolTip.ShowAlways = true;
            appToolTip.SetToolTip(openVideoButton, "Open a video file.");
            appToolTip.SetToolTip(locateFfmpegButton, "Choose ffmpeg.exe and ffprobe.exe manually.");
            appToolTip.SetToolTip(ffmpegNoticeLink, "Show the bundled FFmpeg license notice.");
            appToolTip.SetToolTip(videoPreview, "Drop a video here, draw a crop box, and adjust it with the mouse.");
            appToolTip.SetToolTip(cropXBox, "Crop box X position.");
            appToolTip.SetToolTip(cropYBox, "Crop box Y position.");
            appToolTip.SetToolTip(cropWidthBox, "Crop box width.");
            appToolTip.SetToolTip(cropHeightBox, "Crop box height.");
            appToolTip.SetToolTip(cropAspectLockBox, "Lock the crop rectangle to the selected aspect ratio.");
            appToolTip.SetToolTip(cropAspectPresetBox, "Choose the crop aspect ratio preset.");
            appToolTip.SetToolTip(startTimeBox, "Trim start time.");
            appToolTip.SetToolTip(endTimeBox, "Trim end time.");
            appToolTip.SetToolTip(trimRangeControl, "Drag the trim handles to set the in and out points.");
            appToolTip.SetToolTip(keepOriginalSizeBox, "Leave the output at the source resolution.");
            appToolTip.SetToolTip(resizeWidthBox, "Output width.");
            appToolTip.SetToolTip(resizeHeightBox, "Output height.");
            appToolTip.SetToolTip(keepAspectRatioBox, "Keep the resize dimensions proportional.");
            appToolTip.SetToolTip(outputFileNameBox, "Output filename.");
            appToolTip.SetToolTip(outputFolderBox, "Output folder.");
            appToolTip.SetToolTip(browseOutputFolderButton, "Browse for an output folder.");
            appToolTip.SetToolTip(copyAudioBox, "Try to copy audio without re-encoding.");
            appToolTip.SetToolTip(removeAudioBox, "Drop audio from the output.");
            appToolTip.SetToolTip(crfBox, "H.264 quality target.");
            appToolTip.SetToolTip(presetBox, "H.264 encoder speed preset.");
            appToolTip.SetToolTip(runButton, "Run FFmpeg.");
            appToolTip.SetToolTip(cancelButton, "Cancel the current FFmpeg job.");
            appToolTip.SetToolTip(openOutputFolderButton, "Open the destination folder.");
            ResumeLayout(false);
        }

        /// <summary>
        /// Shared factory for numeric inputs; the range given here is only the starting one, since
        /// the crop boxes are later capped to the frame size.
        /// </summary>
        private NumericUpDown CreateNumberBox(int minimum, int maximum)
        {
            return new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                Width = 120,
                Margin = new Padding(3, 4, 3, 4)
            };
        }

        /// <summary>
        /// Adds a bold heading spanning both columns; only the heading on the first row gets no top
        /// gap.
        /// </summary>
        private void AddSection(string text, ref int row)
        {
            controlsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = new Label();
            label.Text = text;
            label.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            label.ForeColor = Color.FromArgb(24, 34, 46);
            label.AutoSize = true;
            label.Margin = new Padding(0, row == 0 ? 0 : 14, 0, 6);
            controlsLayout.Controls.Add(label, 0, row);
            controlsLayout.SetColumnSpan(label, 2);
            row++;
        }

        /// <summary>
        /// Puts a label in the first column and the control, docked to the top, in the second, on a
        /// new auto-sized row.
        /// </summary>
        private void AddRow(string labelText, Control control, ref int row)
        {
            controlsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = new Label();
            label.Text = labelText;
            label.AutoSize = true;
            label.Margin = new Padding(3, 7, 3, 7);
            label.ForeColor = Color.FromArgb(54, 64, 78);
            control.Dock = DockStyle.Top;
            control.Margin = new Padding(3, 3, 3, 3);
            controlsLayout.Controls.Add(label, 0, row);
            controlsLayout.Controls.Add(control, 1, row);
            row++;
        }

        /// <summary>
        /// Puts a control across both columns on its own auto-sized row.
        /// </summary>
        private void AddFullRow(Control control, ref int row)
        {
            controlsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Margin = new Padding(3, 4, 3, 4);
            controlsLayout.Controls.Add(control, 0, row);
            controlsLayout.SetColumnSpan(control, 2);
            row++;
        }
    }
}
