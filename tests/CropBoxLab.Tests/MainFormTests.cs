/*
 * Drives a real MainForm, opened on a generated clip, through its private controls. Each test sets
 * values or drags on the preview and trim slider, then checks that the linked boxes, labels and
 * derived options follow. The export test builds options on the UI thread and runs ffmpeg outside
 * it. The last test exercises TrimRangeControl on its own.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace TinyVideoCropperLab.Tests
{
    /// <summary>
    /// Joining the "Desktop" collection makes these tests run one at a time, because they all write
    /// the same saved settings.
    /// </summary>
    [Collection("Desktop")]
    public class MainFormTests
    {
        [Fact]
        public void StartingWithAVideoShowsItsInfoAndPreview()
        {
            // The texts are copied out inside the delegate and asserted after the form is disposed
            // and the UI thread has ended.
            string info = null;
            string log = null;
            Desktop.WithForm(Desktop.TwoSeconds, delegate(MainForm form)
            {
                info = Desktop.Get<Label>(form, "videoInfoLabel").Text;
                log = Desktop.Get<TextBox>(form, "logTextBox").Text;
            });
            // The info line is expected to start with the frame size and duration and to end with
            // the preview size.
            Assert.StartsWith("320x240, 00:02", info);
            Assert.EndsWith("| Preview 320x240.", info);
            Assert.Contains("FFmpeg detected: " + Desktop.Ffmpeg, log);
            Assert.Contains("Ready.", log);
        }

        [Fact]
        public void DraggingOnThePreviewDrawsACropThatTheBoxesFollow()
        {
            Desktop.WithForm(Desktop.TwoSeconds, delegate(MainForm form)
            {
                VideoPreviewControl preview = Desktop.Get<VideoPreviewControl>(form, "videoPreview");
                // The drag starts at the preview's centre and moves by an eighth of its size. The
                // centre of a 320-wide frame is x 160, and the range 155..165 allows for scaling.
                int cx = preview.ClientSize.Width / 2;
                int cy = preview.ClientSize.Height / 2;
                Desktop.Drag(preview, cx, cy, cx + preview.ClientSize.Width / 8, cy + preview.ClientSize.Height / 8);
                CropBox crop = preview.Crop;
                Assert.False(crop.IsEmpty);
                Assert.InRange(crop.X, 155, 165);
                Assert.Equal(crop.Width, (int)Desktop.Get<NumericUpDown>(form, "cropWidthBox").Value);
                Assert.Equal(crop.Height, (int)Desktop.Get<NumericUpDown>(form, "cropHeightBox").Value);

                // Moving X to 300 leaves only 20 pixels before the 320 edge, so the crop width is
                // expected to shrink to 20 and the width box to follow.
                Desktop.Get<NumericUpDown>(form, "cropXBox").Value = 300;
                Assert.Equal(300, preview.Crop.X);
                Assert.Equal(20, preview.Crop.Width);
                Assert.Equal(20, (int)Desktop.Get<NumericUpDown>(form, "cropWidthBox").Value);
            });
        }

        [Fact]
        public void AspectLockKeepsTypedAndDrawnCropsInRatio()
        {
            Desktop.WithForm(Desktop.TwoSeconds, delegate(MainForm form)
            {
                VideoPreviewControl preview = Desktop.Get<VideoPreviewControl>(form, "videoPreview");
                ComboBox presetBox = Desktop.Get<ComboBox>(form, "cropAspectPresetBox");
                Desktop.Get<CheckBox>(form, "cropAspectLockBox").Checked = true;
                presetBox.SelectedItem = "1:1";
                Desktop.Get<NumericUpDown>(form, "cropXBox").Value = 50;
                Desktop.Get<NumericUpDown>(form, "cropYBox").Value = 50;
                Desktop.Get<NumericUpDown>(form, "cropHeightBox").Value = 40;
                // With the 1:1 lock on, typing width 100 after height 40 is expected to pull the
                // height up to 100 in both the box and the preview.
                Desktop.Get<NumericUpDown>(form, "cropWidthBox").Value = 100;
                Assert.Equal(100, (int)Desktop.Get<NumericUpDown>(form, "cropHeightBox").Value);
                Assert.Equal(100, preview.Crop.Height);

                // Source is 320:240, and 100 × 240 / 320 = 75. The expected 74 is the even value
                // just below it.
                presetBox.SelectedItem = "Source";
                Assert.Equal(100, preview.Crop.Width);
                Assert.Equal(74, preview.Crop.Height);

                presetBox.SelectedItem = "1:1";
                // The drag is deliberately not square. The lock must keep width and height within
                // one pixel of each other.
                Desktop.Drag(preview, 40, 40, preview.ClientSize.Width / 2, preview.ClientSize.Height / 3);
                Assert.InRange(preview.Crop.Width - preview.Crop.Height, -1, 1);
            });
        }

        [Fact]
        public void TrimBoxesAndSliderFollowEachOther()
        {
            Desktop.WithForm(Desktop.FourSeconds, delegate(MainForm form)
            {
                TextBox startBox = Desktop.Get<TextBox>(form, "startTimeBox");
                TextBox endBox = Desktop.Get<TextBox>(form, "endTimeBox");
                Label durationLabel = Desktop.Get<Label>(form, "trimDurationLabel");
                TrimRangeControl slider = Desktop.Get<TrimRangeControl>(form, "trimRangeControl");
                // Empty trim fields mean the whole 4-second clip.
                Assert.Equal("Duration: 00:04 (full clip)", durationLabel.Text);

                // A plain number of seconds and mm:ss are both accepted, and the slider moves to 1
                // s and 3 s.
                startBox.Text = "1";
                endBox.Text = "00:03";
                Assert.Equal(1.0, slider.StartSeconds, 3);
                Assert.Equal(3.0, slider.EndSeconds, 3);
                Assert.Equal("Duration: 00:02", durationLabel.Text);

                startBox.Text = "0:00:03";
                // The start is put after the end (h:mm:ss 3 s against 1 s), which the label
                // reports as invalid.
                endBox.Text = "1";
                Assert.Equal("Duration: invalid trim", durationLabel.Text);

                startBox.Text = string.Empty;
                endBox.Text = string.Empty;
                Assert.Equal("Duration: 00:04 (full clip)", durationLabel.Text);

                // A row on the handles' track. For a client height of 40, max(6, 20 − 8) + 3 = 15.
                int trackY = Math.Max(6, slider.ClientSize.Height / 2 - 8) + 3;
                // Grabbing 12 pixels in from the right edge takes the end handle. Dropping it
                // mid-track on a 4-second clip should leave the end near 2 s.
                Desktop.Drag(slider, slider.ClientSize.Width - 12, trackY, slider.ClientSize.Width / 2, trackY);
                Assert.InRange(slider.EndSeconds, 1.5, 2.5);
                Assert.Equal(VideoInfo.FormatTime(slider.EndSeconds), endBox.Text);
                // Once the slider sets the range, the empty start box is filled with 00:00.
                Assert.Equal("00:00", startBox.Text);
                Assert.Equal("Duration: " + VideoInfo.FormatTime(slider.EndSeconds), durationLabel.Text);

                Desktop.Drag(slider, slider.ClientSize.Width / 2, trackY, 0, trackY);
                // Dragging the end handle to x 0 is expected to stop it at the start, 0 s, rather
                // than past it.
                Assert.Equal(0.0, slider.EndSeconds);
                // With both handles now at 0, a drag from near the left edge is expected to move
                // the end handle while the start stays at 0.
                Desktop.Drag(slider, 12, trackY, slider.ClientSize.Width / 2, trackY);
                Assert.InRange(slider.EndSeconds, 1.5, 2.5);
                Assert.Equal(0.0, slider.StartSeconds);
            });
        }

        [Fact]
        public void ResizeKeepsTheClipProportionAndRestoresItsSize()
        {
            Desktop.WithForm(Desktop.TwoSeconds, delegate(MainForm form)
            {
                CheckBox keepOriginal = Desktop.Get<CheckBox>(form, "keepOriginalSizeBox");
                NumericUpDown width = Desktop.Get<NumericUpDown>(form, "resizeWidthBox");
                NumericUpDown height = Desktop.Get<NumericUpDown>(form, "resizeHeightBox");
                keepOriginal.Checked = false;
                Assert.True(width.Enabled);
                // With the proportion kept, 161 × 240 / 320 = 120.75, and the height box is
                // expected to show 120.
                width.Value = 161;
                Assert.Equal(120, (int)height.Value);

                // Rechecking "keep original size" is expected to restore 320x240.
                keepOriginal.Checked = true;
                Assert.Equal(320, (int)width.Value);
                Assert.Equal(240, (int)height.Value);
            });
        }

        [Fact]
        public void OutputNameGetsMp4AndItsFolderIsMade()
        {
            string folder = Path.Combine(Desktop.Folder, "out-" + Guid.NewGuid().ToString("N"));
            string resolved = null;
            Desktop.WithForm(Desktop.TwoSeconds, delegate(MainForm form)
            {
                Desktop.Get<TextBox>(form, "outputFolderBox").Text = folder;
                Desktop.Get<TextBox>(form, "outputFileNameBox").Text = "short";
                // ResolveOutputPath is expected to add ".mp4" to the bare name and to create the
                // missing folder.
                resolved = (string)Desktop.Call(form, "ResolveOutputPath");
            });
            Assert.Equal(Path.Combine(folder, "short.mp4"), resolved);
            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public async Task ExportRunsTheCommandThatTheFormBuilds()
        {
            string output = Path.Combine(Desktop.Folder, "export-" + Guid.NewGuid().ToString("N") + ".mp4");
            FfmpegOptions options = null;
            Desktop.WithForm(Desktop.FourSeconds, delegate(MainForm form)
            {
                Desktop.Get<VideoPreviewControl>(form, "videoPreview").SetCrop(new CropBox(10, 20, 200, 160), true);
                Desktop.Get<TextBox>(form, "startTimeBox").Text = "1";
                Desktop.Get<TextBox>(form, "endTimeBox").Text = "3";
                Desktop.Get<CheckBox>(form, "keepOriginalSizeBox").Checked = false;
                Desktop.Get<CheckBox>(form, "keepAspectRatioBox").Checked = false;
                Desktop.Get<NumericUpDown>(form, "resizeWidthBox").Value = 100;
                Desktop.Get<NumericUpDown>(form, "resizeHeightBox").Value = 80;
                // Options are built on the UI thread, then the command is built and run after the
                // form has gone.
                options = (FfmpegOptions)Desktop.Call(form, "BuildOptions", output);
            });

            FfmpegCommand command = FfmpegRunner.BuildCommand(options);
            int progressCalls = 0;
            // Progress is measured against the source duration, and each report is counted.
            int exitCode = await FfmpegRunner.RunAsync(command, options.SourceDurationSeconds, null, delegate(double value) { progressCalls++; }, CancellationToken.None);

            Assert.Equal(0, exitCode);
            Assert.True(progressCalls > 0);
            VideoInfo result = VideoProbe.Probe(Desktop.Ffprobe, output);
            Assert.Equal(100, result.Width);
            Assert.Equal(80, result.Height);
            // The trim from 1 s to 3 s should give about 2 s, with some slack around the cut
            // points.
            Assert.InRange(result.DurationSeconds, 1.8, 2.3);
        }

        [Fact]
        public void ClosingTheWindowKeepsTheSettings()
        {
            Desktop.WithForm(Desktop.TwoSeconds, delegate(MainForm form)
            {
                Desktop.Get<NumericUpDown>(form, "crfBox").Value = 30;
                Desktop.Get<ComboBox>(form, "presetBox").SelectedItem = "fast";
                Desktop.Get<CheckBox>(form, "removeAudioBox").Checked = true;
                Desktop.Get<ComboBox>(form, "cropAspectPresetBox").SelectedItem = "9:16";
                // Closing the form is what writes the settings. They are read back only after the
                // UI thread has ended.
                form.Close();
            });
            RegistrySettings loaded = RegistrySettings.Load();
            Assert.Equal(30, loaded.DefaultCrf);
            Assert.Equal("fast", loaded.DefaultPreset);
            Assert.True(loaded.RemoveAudio);
            Assert.Equal("9:16", loaded.CropAspectPreset);
            Assert.Equal(Desktop.Ffmpeg, loaded.FfmpegPath);
            // No output folder is typed here, and the folder saved is expected to be the clip's
            // own folder.
            Assert.Equal(Path.GetDirectoryName(Desktop.TwoSeconds), loaded.LastOutputFolder);
        }

        [Fact]
        public void TrimRangeStaysInsideTheClipAndReportsOnlyAskedChanges()
        {
            int changes = 0;
            Desktop.OnUiThread(delegate
            {
                using (TrimRangeControl slider = new TrimRangeControl())
                {
                    slider.DurationSeconds = 10.0;
                    slider.RangeChanged += delegate { changes++; };
                    // -5..20 is clamped to 0..10 and raises the event once. Repeating 0..10
                    // changes nothing and raises nothing.
                    slider.SetRange(-5.0, 20.0, true);
                    Assert.Equal(0.0, slider.StartSeconds);
                    Assert.Equal(10.0, slider.EndSeconds);
                    slider.SetRange(0.0, 10.0, true);
                    // An end before the start is expected to be lifted to the start, giving 8..8.
                    // The false argument keeps this change from being counted.
                    slider.SetRange(8.0, 3.0, false);
                    Assert.Equal(8.0, slider.StartSeconds);
                    Assert.Equal(8.0, slider.EndSeconds);
                }
            });
            Assert.Equal(1, changes);
        }
    }
}
