/*
 * Turns the choices in FfmpegOptions into an ffmpeg command line and runs it, reporting log lines
 * and progress. TryResolveTools finds ffmpeg and ffprobe, preferring the embedded copies and then
 * searching the app folder, PATH and the saved settings. BuildCommand assembles the trim, crop,
 * scale, encoder and audio arguments, and RunAsync runs the result on a background thread, turning
 * ffmpeg's time= status lines into a 0-to-1 fraction. CreatePreviewFrame makes a separate short
 * ffmpeg call to grab one frame, and RunCommandGenerationTests checks BuildCommand's output
 * against expected fragments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TinyVideoCropperLab
{
    public static class FfmpegRunner
    {
        /// <summary>
        /// Embedded tools win whenever extraction succeeds. Only after that fails is each
        /// executable searched for separately, and the embedded error text is kept to explain a
        /// total failure.
        /// </summary>
        public static bool TryResolveTools(RegistrySettings settings, out string ffmpegPath, out string ffprobePath, out string error)
        {
            string embeddedError;
            if (EmbeddedTools.TryExtract(out ffmpegPath, out ffprobePath, out embeddedError))
            {
                error = string.Empty;
                return true;
            }

            // A null settings object is treated like one with no saved paths.
            ffmpegPath = FindExecutable("ffmpeg.exe", settings == null ? string.Empty : settings.FfmpegPath);
            ffprobePath = FindExecutable("ffprobe.exe", settings == null ? string.Empty : settings.FfprobePath);
            error = string.Empty;

            if (string.IsNullOrEmpty(ffmpegPath) || string.IsNullOrEmpty(ffprobePath))
            {
                error = "FFmpeg tools are missing. Embedded tools were unavailable. " + embeddedError + " Put ffmpeg.exe and ffprobe.exe beside this app, add them to PATH, or choose them when prompted.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates the required paths, then keeps only the operations that would change the
        /// output: trim, crop and resize are each dropped when they have no effect. Arguments
        /// follow ffmpeg's order, with -ss and -to placed before -i so they apply to the input.
        /// HasOperations reports whether trim, crop, resize or audio removal was requested.
        /// </summary>
        public static FfmpegCommand BuildCommand(FfmpegOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            if (string.IsNullOrEmpty(options.FfmpegPath))
            {
                throw new InvalidOperationException("Missing ffmpeg path.");
            }
            if (string.IsNullOrEmpty(options.InputPath))
            {
                throw new InvalidOperationException("Missing input path.");
            }
            if (string.IsNullOrEmpty(options.OutputPath))
            {
                throw new InvalidOperationException("Missing output path.");
            }

            string start = NormalizeTimeText(options.StartTime);
            string end = NormalizeTimeText(options.EndTime);
            double startSeconds = 0.0;
            double endSeconds = options.SourceDurationSeconds > 0.0 ? options.SourceDurationSeconds : 0.0;
            // Each parse overwrites its out value, so a blank or unparsable end leaves endSeconds
            // at 0 until the next step restores the source duration.
            bool hasStart = TryParseTimeSeconds(start, out startSeconds);
            bool hasEnd = TryParseTimeSeconds(end, out endSeconds);
            if (!hasEnd)
            {
                endSeconds = options.SourceDurationSeconds;
            }
            // A trim counts if either time parses, and the following check drops it when it spans
            // the whole clip. Example: start 0 and end 60 on a 60-second source give startSeconds
            // 0 and endSeconds 60, which pass the 0.0001 tolerance, so no -ss or -to is written.
            bool hasUsefulTrim = hasStart || hasEnd;

            if (options.SourceDurationSeconds > 0.0 && startSeconds <= 0.0001 && endSeconds >= options.SourceDurationSeconds - 0.0001)
            {
                hasUsefulTrim = false;
            }

            CropBox normalizedCrop = null;
            bool hasUsefulCrop = false;
            // The crop is normalised against the video size for H.264, which needs even
            // dimensions. A requested crop that normalises to empty throws instead of being
            // silently ignored.
            if (options.UseCrop && options.Crop != null && !options.Crop.IsEmpty)
            {
                normalizedCrop = options.Crop.NormalizeForH264(options.VideoWidth, options.VideoHeight);
                hasUsefulCrop = normalizedCrop != null && !normalizedCrop.IsEmpty;
                if (!hasUsefulCrop)
                {
                    throw new InvalidOperationException("Crop rectangle is too small after H.264 even-number validation.");
                }
            }

            // Resize values are made even by MakeEven, and resizing applies only when both stay
            // positive afterwards; the tests expect 641x361 to become 640x360.
            int resizeW = CropBox.MakeEven(options.ResizeWidth);
            int resizeH = CropBox.MakeEven(options.ResizeHeight);
            bool hasResize = options.ResizeEnabled && resizeW > 0 && resizeH > 0;

            FfmpegCommand command = new FfmpegCommand();
            command.FileName = options.FfmpegPath;
            command.HasOperations = hasUsefulTrim || hasUsefulCrop || hasResize || options.RemoveAudio;
            // -y lets ffmpeg overwrite an existing output file without prompting.
            command.Arguments.Add("-y");

            // The trimmed text the user typed is passed, not the parsed seconds, so ffmpeg does
            // its own time parsing.
            if (hasUsefulTrim && !string.IsNullOrEmpty(start))
            {
                command.Arguments.Add("-ss");
                command.Arguments.Add(start);
            }
            if (hasUsefulTrim && !string.IsNullOrEmpty(end))
            {
                command.Arguments.Add("-to");
                command.Arguments.Add(end);
            }

            command.Arguments.Add("-i");
            command.Arguments.Add(options.InputPath);

            // Crop comes before scale in the filter chain, so scaling applies to the cropped
            // region. For example, crop 320x240 at (2,4) with resize 1280x720 yields
            // crop=320:240:2:4,scale=1280:720.
            List<string> filters = new List<string>();
            if (hasUsefulCrop)
            {
                // Invariant culture keeps locale-specific number formatting out of the filter
                // text.
                filters.Add("crop=" + normalizedCrop.Width.ToString(CultureInfo.InvariantCulture) + ":" + normalizedCrop.Height.ToString(CultureInfo.InvariantCulture) + ":" + normalizedCrop.X.ToString(CultureInfo.InvariantCulture) + ":" + normalizedCrop.Y.ToString(CultureInfo.InvariantCulture));
            }
            if (hasResize)
            {
                filters.Add("scale=" + resizeW.ToString(CultureInfo.InvariantCulture) + ":" + resizeH.ToString(CultureInfo.InvariantCulture));
            }
            if (filters.Count > 0)
            {
                command.Arguments.Add("-vf");
                command.Arguments.Add(string.Join(",", filters.ToArray()));
            }

            command.Arguments.Add("-c:v");
            command.Arguments.Add("libx264");
            command.Arguments.Add("-crf");
            // CRF is clamped to 0..51, so 60 becomes 51 and -5 becomes 0.
            command.Arguments.Add(Math.Max(0, Math.Min(51, options.Crf)).ToString(CultureInfo.InvariantCulture));
            command.Arguments.Add("-preset");
            // Unknown or empty presets fall back to medium; matching against Presets ignores case.
            command.Arguments.Add(IsValidPreset(options.Preset) ? options.Preset : "medium");

            // RemoveAudio takes precedence over CopyAudio; when neither is set, the audio is
            // re-encoded to AAC.
            if (options.RemoveAudio)
            {
                command.Arguments.Add("-an");
            }
            else if (options.CopyAudio)
            {
                command.Arguments.Add("-c:a");
                command.Arguments.Add("copy");
            }
            else
            {
                command.Arguments.Add("-c:a");
                command.Arguments.Add("aac");
            }

            // +faststart moves the MP4 index to the front of the file after encoding. The output
            // path must be the last argument.
            command.Arguments.Add("-movflags");
            command.Arguments.Add("+faststart");
            command.Arguments.Add(options.OutputPath);

            return command;
        }

        /// <summary>
        /// Runs ffmpeg on a long-running task and returns its exit code. Only standard error is
        /// parsed, since ffmpeg writes its log and status lines there; standard output is drained
        /// on another task so a full pipe cannot block the process. Cancelling the token kills the
        /// process, which ends the read loop so the exit code can be returned. A token that is
        /// already cancelled keeps the task from starting.
        /// </summary>
        public static Task<int> RunAsync(FfmpegCommand command, double durationSeconds, Action<string> logLine, Action<double> progress, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew<int>(delegate
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = command.FileName;
                info.Arguments = command.ArgumentsString;
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardError = true;
                info.RedirectStandardOutput = true;

                using (Process process = new Process())
                {
                    process.StartInfo = info;
                    // Kill errors are swallowed because the process can exit between the HasExited
                    // check and Kill.
                    using (cancellationToken.Register(delegate
                    {
                        try
                        {
                            if (!process.HasExited)
                            {
                                process.Kill();
                            }
                        }
                        catch
                        {
                        }
                    }))
                    {
                        process.Start();
                        Task.Factory.StartNew(delegate
                        {
                            try
                            {
                                process.StandardOutput.ReadToEnd();
                            }
                            catch
                            {
                            }
                        });

                        string line;
                        // logLine and progress run on this background thread, once per stderr
                        // line, not on the caller's thread.
                        while ((line = process.StandardError.ReadLine()) != null)
                        {
                            if (logLine != null)
                            {
                                logLine(line);
                            }
                            double seconds;
                            if (progress != null && durationSeconds > 0.0 && TryParseFfmpegTime(line, out seconds))
                            {
                                // Progress is the reported time divided by durationSeconds,
                                // clamped to 0..1: time=00:00:15.00 with a 30-second duration
                                // gives 0.5. A zero or negative duration turns progress off.
                                progress(Math.Max(0.0, Math.Min(1.0, seconds / durationSeconds)));
                            }
                        }
                        // The read loop ends at end of stream, and WaitForExit makes sure ExitCode
                        // is available.
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                }
            }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Extracts one frame to outputPath synchronously, waiting up to 20 seconds. Success needs
        /// a zero exit code and an existing output file; otherwise error holds ffmpeg's stderr
        /// text, or its stdout when stderr is empty.
        /// </summary>
        public static bool CreatePreviewFrame(string ffmpegPath, string inputPath, string outputPath, double durationSeconds, out string error)
        {
            error = string.Empty;
            List<string> args = new List<string>();
            args.Add("-y");
            args.Add("-v");
            args.Add("error");
            // Clips longer than two seconds are sampled at the one-second mark, shorter ones at
            // their first frame.
            if (durationSeconds > 2.0)
            {
                args.Add("-ss");
                args.Add("00:00:01");
            }
            args.Add("-i");
            args.Add(inputPath);
            args.Add("-frames:v");
            args.Add("1");
            args.Add(outputPath);

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = ffmpegPath;
            info.Arguments = BuildArgumentsString(args);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;

            using (Process process = Process.Start(info))
            {
                // Both streams are read asynchronously before the wait, so neither pipe can fill
                // and stall the process.
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(20000))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                    }
                    error = "Timed out while extracting a preview frame.";
                    return false;
                }
                if (process.ExitCode != 0 || !File.Exists(outputPath))
                {
                    error = string.IsNullOrEmpty(stderr.Result) ? stdout.Result : stderr.Result;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Joins the arguments with single spaces after passing each one through QuoteArgument.
        /// </summary>
        public static string BuildArgumentsString(List<string> arguments)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < arguments.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(QuoteArgument(arguments[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Null and empty values become a pair of quotes so the argument keeps its position. Values
        /// containing whitespace, quotes or any of the listed special characters are wrapped in
        /// double quotes, with embedded quotes escaped by a backslash; all other values pass
        /// through unchanged.
        /// </summary>
        public static string QuoteArgument(string value)
        {
            if (value == null)
            {
                return "\"\"";
            }
            if (value.Length == 0)
            {
                return "\"\"";
            }
            bool needsQuotes = value.IndexOfAny(new char[] { ' ', '\t', '"', '&', '(', ')', '[', ']', '{', '}', '^', ';', ',' }) >= 0;
            if (!needsQuotes)
            {
                return value;
            }
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Self-check of BuildCommand: each case starts from BaseTestOptions, changes a few fields
        /// and looks for expected fragments in CommandLine. Any mismatch or exception returns
        /// false.
        /// </summary>
        public static bool RunCommandGenerationTests()
        {
            try
            {
                // Odd crop values are expected to come out as crop=100:80:10:20 after
                // normalisation.
                FfmpegOptions options = BaseTestOptions();
                options.UseCrop = true;
                options.Crop = new CropBox(11, 20, 101, 81);
                if (!ContainsAll(BuildCommand(options).CommandLine, new string[] { "-vf", "crop=100:80:10:20", "-c:v libx264" }))
                {
                    return false;
                }

                options = BaseTestOptions();
                options.StartTime = "00:00:01";
                options.EndTime = "00:00:05";
                options.SourceDurationSeconds = 30.0;
                if (!ContainsAll(BuildCommand(options).CommandLine, new string[] { "-ss 00:00:01", "-to 00:00:05", "-i" }))
                {
                    return false;
                }

                // A trim covering the full 60-second source, with nothing else set, must report no
                // operations.
                options = BaseTestOptions();
                options.StartTime = "0";
                options.EndTime = "60";
                options.SourceDurationSeconds = 60.0;
                if (BuildCommand(options).HasOperations)
                {
                    return false;
                }

                options = BaseTestOptions();
                options.ResizeEnabled = true;
                options.ResizeWidth = 641;
                options.ResizeHeight = 361;
                if (!ContainsAll(BuildCommand(options).CommandLine, new string[] { "-vf", "scale=640:360" }))
                {
                    return false;
                }

                // Combined case with trim, crop and resize together, which also checks that crop
                // comes before scale.
                options = BaseTestOptions();
                options.StartTime = "5";
                options.EndTime = "10";
                options.SourceDurationSeconds = 20.0;
                options.UseCrop = true;
                options.Crop = new CropBox(2, 4, 320, 240);
                options.ResizeEnabled = true;
                options.ResizeWidth = 1280;
                options.ResizeHeight = 720;
                if (!ContainsAll(BuildCommand(options).CommandLine, new string[] { "-ss 5", "-to 10", "crop=320:240:2:4,scale=1280:720" }))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Defaults shared by every test case: a 1920x1080, 120-second source with CRF 18 and
        /// preset medium, and no trim, crop or resize.
        /// </summary>
        private static FfmpegOptions BaseTestOptions()
        {
            return new FfmpegOptions
            {
                FfmpegPath = "C:\\Tools\\ffmpeg.exe",
                InputPath = "C:\\Clips\\input clip.mp4",
                OutputPath = "C:\\Clips\\output clip.mp4",
                Crf = 18,
                Preset = "medium",
                VideoWidth = 1920,
                VideoHeight = 1080,
                SourceDurationSeconds = 120.0
            };
        }

        /// <summary>
        /// Case-insensitive substring search; every fragment must appear somewhere in the text, in
        /// any order.
        /// </summary>
        private static bool ContainsAll(string text, string[] fragments)
        {
            for (int i = 0; i < fragments.Length; i++)
            {
                if (text.IndexOf(fragments[i], StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Search order is the application folder, then each PATH directory, then the saved
        /// setting; the first file that exists wins.
        /// </summary>
        private static string FindExecutable(string fileName, string configuredPath)
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string candidate = Path.Combine(appDir, fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }

            string path = FindInPath(fileName);
            if (!string.IsNullOrEmpty(path))
            {
                return path;
            }

            string configured = ResolveConfiguredPath(fileName, configuredPath);
            if (!string.IsNullOrEmpty(configured))
            {
                return configured;
            }

            return string.Empty;
        }

        private static string FindInPath(string fileName)
        {
            string pathText = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // Entries are split on semicolons and trimmed. An entry that makes Path.Combine or
            // File.Exists throw is skipped.
            string[] dirs = pathText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < dirs.Length; i++)
            {
                try
                {
                    string candidate = Path.Combine(dirs[i].Trim(), fileName);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch
                {
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The saved value may name the executable itself or the folder that holds it; file-system
        /// errors count as not found.
        /// </summary>
        private static string ResolveConfiguredPath(string fileName, string configuredPath)
        {
            if (string.IsNullOrEmpty(configuredPath))
            {
                return string.Empty;
            }
            try
            {
                if (File.Exists(configuredPath))
                {
                    return configuredPath;
                }
                if (Directory.Exists(configuredPath))
                {
                    string candidate = Path.Combine(configuredPath, fileName);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Blank or whitespace-only text becomes empty, which BuildCommand treats as no time given.
        /// </summary>
        private static string NormalizeTimeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            return text.Trim();
        }

        private static bool IsValidPreset(string preset)
        {
            for (int i = 0; i < Presets.Length; i++)
            {
                if (string.Equals(Presets[i], preset, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the time=H:M:S value from an ffmpeg status line: time=00:01:02.50 gives 62.5
        /// seconds. Lines without that pattern return false.
        /// </summary>
        private static bool TryParseFfmpegTime(string line, out double seconds)
        {
            seconds = 0.0;
            Match match = Regex.Match(line ?? string.Empty, @"time=(\d+):(\d+):(\d+(?:\.\d+)?)");
            if (!match.Success)
            {
                return false;
            }
            double h;
            double m;
            double s;
            if (!double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out h) ||
                !double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out m) ||
                !double.TryParse(match.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out s))
            {
                return false;
            }
            seconds = h * 3600.0 + m * 60.0 + s;
            return true;
        }

        /// <summary>
        /// Accepts plain seconds ("12.5"), M:S ("1:30" gives 90) or H:M:S ("01:02:03.5" gives
        /// 3723.5). Hour and minute fields must be whole numbers in the invariant culture; anything
        /// else returns false with seconds at 0.
        /// </summary>
        private static bool TryParseTimeSeconds(string text, out double seconds)
        {
            seconds = 0.0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            text = text.Trim();
            double direct;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out direct))
            {
                seconds = direct;
                return true;
            }

            string[] parts = text.Split(':');
            double minutes;
            double secondsPart;
            if (parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out secondsPart))
            {
                seconds = minutes * 60.0 + secondsPart;
                return true;
            }

            double hours;
            if (parts.Length == 3 &&
                double.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out hours) &&
                double.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes) &&
                double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out secondsPart))
            {
                seconds = hours * 3600.0 + minutes * 60.0 + secondsPart;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepted x264 presets, matched case-insensitively by IsValidPreset.
        /// </summary>
        private static readonly string[] Presets = new string[] { "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow" };
    }
}
