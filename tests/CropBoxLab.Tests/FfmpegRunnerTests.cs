/*
 * Tests FfmpegRunner in two ways. Some check the argument strings BuildCommand produces from
 * FfmpegOptions: the audio handling, the correction of bad values, and the HasOperations flag.
 * Others run real ffmpeg to take a preview frame, to cancel an export part way, and to resolve
 * tool paths from settings.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TinyVideoCropperLab.Tests
{
    public class FfmpegRunnerTests
    {
        /// <summary>
        /// The baseline is a 320x240, 4-second source with CRF 18 and the medium preset, with no
        /// trim and no crop. The in.mp4 and out.mp4 paths are only placed into argument strings.
        /// </summary>
        private static FfmpegOptions Options()
        {
            FfmpegOptions options = new FfmpegOptions();
            options.FfmpegPath = Desktop.Ffmpeg;
            options.InputPath = "in.mp4";
            options.OutputPath = "out.mp4";
            options.Crf = 18;
            options.Preset = "medium";
            options.VideoWidth = 320;
            options.VideoHeight = 240;
            options.SourceDurationSeconds = 4.0;
            return options;
        }

        [Fact]
        public void AudioIsRemovedCopiedOrEncoded()
        {
            FfmpegOptions options = Options();
            options.RemoveAudio = true;
            options.CopyAudio = true;
            // RemoveAudio is set together with CopyAudio, and it is expected to win: "-an" appears
            // and no audio codec does.
            FfmpegCommand removed = FfmpegRunner.BuildCommand(options);
            Assert.Contains("-an", removed.Arguments);
            Assert.DoesNotContain("-c:a", removed.Arguments);
            Assert.True(removed.HasOperations);

            options.RemoveAudio = false;
            Assert.Contains("-c:a copy", FfmpegRunner.BuildCommand(options).CommandLine);
            // Copying the audio with nothing else changed is expected to count as no operation,
            // while dropping the audio counts as one.
            Assert.False(FfmpegRunner.BuildCommand(options).HasOperations);
            options.CopyAudio = false;
            Assert.Contains("-c:a aac", FfmpegRunner.BuildCommand(options).CommandLine);
        }

        [Fact]
        public void UnknownPresetAndOutOfRangeCrfAreCorrected()
        {
            FfmpegOptions options = Options();
            // The unrecognised preset is expected to fall back to medium. The CRF is expected to
            // be clamped into 0..51, so 80 becomes 51 and -4 becomes 0.
            options.Preset = "placebo";
            options.Crf = 80;
            string line = FfmpegRunner.BuildCommand(options).CommandLine;
            Assert.Contains("-preset medium", line);
            Assert.Contains("-crf 51", line);
            options.Crf = -4;
            Assert.Contains("-crf 0", FfmpegRunner.BuildCommand(options).CommandLine);
        }

        [Fact]
        public void StartAtZeroWithNoEndIsTheFullClip()
        {
            FfmpegOptions options = Options();
            // A start of "0" with no end trims nothing.
            options.StartTime = "0";
            Assert.False(FfmpegRunner.BuildCommand(options).HasOperations);
        }

        [Fact]
        public void BadOptionsThrow()
        {
            FfmpegOptions options = Options();
            options.UseCrop = true;
            // A 1x1 crop cannot survive normalisation to even sizes, so BuildCommand is expected
            // to refuse it rather than build a command.
            options.Crop = new CropBox(10, 10, 1, 1);
            Assert.Throws<InvalidOperationException>(delegate { FfmpegRunner.BuildCommand(options); });

            options = Options();
            // An empty or null ffmpeg, input or output path each throw the same exception type.
            options.FfmpegPath = string.Empty;
            Assert.Throws<InvalidOperationException>(delegate { FfmpegRunner.BuildCommand(options); });
            options = Options();
            options.InputPath = null;
            Assert.Throws<InvalidOperationException>(delegate { FfmpegRunner.BuildCommand(options); });
            options = Options();
            options.OutputPath = string.Empty;
            Assert.Throws<InvalidOperationException>(delegate { FfmpegRunner.BuildCommand(options); });
        }

        [Fact]
        public void PreviewFrameIsTakenAtTheClipSize()
        {
            // The frame file gets a unique name, so a frame left from an earlier run cannot make
            // the test pass.
            string frame = Path.Combine(Desktop.Folder, "frame-" + Guid.NewGuid().ToString("N") + ".png");
            string error;
            // The error text from CreatePreviewFrame becomes the assertion message when it returns
            // false.
            Assert.True(FfmpegRunner.CreatePreviewFrame(Desktop.Ffmpeg, Desktop.FourSeconds, frame, 4.0, out error), error);
            using (Image image = Image.FromFile(frame))
            {
                Assert.Equal(new Size(320, 240), image.Size);
            }
        }

        [Fact]
        public async Task CancellingEndsARunningExport()
        {
            // The source is 20 seconds of 1280x720 encoded ultrafast, so it is quick to make.
            // Exporting it with the slow preset takes long enough to be cancelled part way.
            string input = Desktop.Clip("long.mp4", "-f lavfi -i testsrc=size=1280x720:rate=25 -t 20 -c:v libx264 -preset ultrafast");
            FfmpegOptions options = Options();
            options.InputPath = input;
            options.OutputPath = Path.Combine(Desktop.Folder, "cancelled-" + Guid.NewGuid().ToString("N") + ".mp4");
            options.Preset = "slow";
            options.RemoveAudio = true;
            options.SourceDurationSeconds = 20.0;

            CancellationTokenSource cancellation = new CancellationTokenSource();
            Stopwatch watch = Stopwatch.StartNew();
            // The first progress report cancels the token. The test then expects RunAsync to end
            // the process with a non-zero exit code well before the full 20 seconds.
            int exitCode = await FfmpegRunner.RunAsync(FfmpegRunner.BuildCommand(options), 20.0, null, delegate(double value) { cancellation.Cancel(); }, cancellation.Token);
            Assert.True(cancellation.IsCancellationRequested);
            Assert.NotEqual(0, exitCode);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), watch.Elapsed.ToString());
        }

        [Fact]
        public void ToolsAreFoundFromSettingsFilesOrFolder()
        {
            // The settings object is passed in directly and never saved, so TryResolveTools works
            // only from the paths it is given.
            RegistrySettings settings = new RegistrySettings();
            settings.FfmpegPath = Desktop.Ffmpeg;
            settings.FfprobePath = Desktop.Ffprobe;
            string ffmpeg;
            string ffprobe;
            string error;
            Assert.True(FfmpegRunner.TryResolveTools(settings, out ffmpeg, out ffprobe, out error));
            Assert.Equal(Desktop.Ffprobe, ffprobe);

            string folder = Path.Combine(Desktop.Folder, "tools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Desktop.Ffmpeg, Path.Combine(folder, "ffmpeg.exe"));
            File.Copy(Desktop.Ffprobe, Path.Combine(folder, "ffprobe.exe"));
            // When a setting names a folder, the tool is expected to resolve to ffmpeg.exe inside
            // it. The copied binaries are named that way for this reason.
            settings.FfmpegPath = folder;
            settings.FfprobePath = folder;
            Assert.True(FfmpegRunner.TryResolveTools(settings, out ffmpeg, out ffprobe, out error));
            Assert.Equal(Path.Combine(folder, "ffmpeg.exe"), ffmpeg);

            // With no paths set at all, resolution fails and the error asks the user to choose the
            // tools.
            Assert.False(FfmpegRunner.TryResolveTools(new RegistrySettings(), out ffmpeg, out ffprobe, out error));
            Assert.Contains("choose them when prompted", error);
        }
    }
}
