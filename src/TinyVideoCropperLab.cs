using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TinyVideoCropperLab
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(args));
        }
    }

    public sealed class VideoInfo
    {
        public string SourcePath;
        public int Width;
        public int Height;
        public double DurationSeconds;
        public double Fps;
        public int Rotation;

        /// <summary>
        /// Produces text such as "1920x1080, 01:15.5, 29.97 fps, no rotation metadata". A zero or
        /// negative duration or fps shows as unknown.
        /// </summary>
        public string DisplayText
        {
            get
            {
                string duration = DurationSeconds > 0 ? FormatTime(DurationSeconds) : "unknown duration";
                string fpsText = Fps > 0 ? Fps.ToString("0.###", CultureInfo.InvariantCulture) + " fps" : "unknown fps";
                string rotation = Rotation != 0 ? ", rotation " + Rotation.ToString(CultureInfo.InvariantCulture) + " deg" : ", no rotation metadata";
                return Width.ToString(CultureInfo.InvariantCulture) + "x" + Height.ToString(CultureInfo.InvariantCulture) + ", " + duration + ", " + fpsText + rotation;
            }
        }

        /// <summary>
        /// Negative, NaN and infinite inputs show as zero. Hours appear only from one hour up: 75.5
        /// gives "01:15.5" and 3725 gives "01:02:05". Total hours are used, so 25 h shows as "25"
        /// rather than wrapping to days.
        /// </summary>
        public static string FormatTime(double seconds)
        {
            if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                seconds = 0;
            }
            TimeSpan ts = TimeSpan.FromSeconds(seconds);
            if (ts.TotalHours >= 1.0)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00.###}", (int)ts.TotalHours, ts.Minutes, ts.Seconds + ts.Milliseconds / 1000.0);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00.###}", ts.Minutes, ts.Seconds + ts.Milliseconds / 1000.0);
        }
    }

    public static class VideoProbe
    {
        /// <summary>
        /// Runs ffprobe and returns the size, duration, frame rate and rotation of the first video
        /// stream. Throws on a non-zero exit or when there is no video stream.
        /// </summary>
        public static VideoInfo Probe(string ffprobePath, string inputPath)
        {
            List<string> args = new List<string>();
            args.Add("-v");
            args.Add("error");
            args.Add("-print_format");
            args.Add("json");
            args.Add("-show_format");
            args.Add("-show_streams");
            args.Add(inputPath);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = ffprobePath;
            startInfo.Arguments = FfmpegRunner.BuildArgumentsString(args);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardOutput = true;

            string json;
            using (Process process = Process.Start(startInfo))
            {
                // stderr is read asynchronously while stdout is read here, so neither pipe can
                // fill and block ffprobe.
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                json = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("ffprobe could not read the video. " + stderr.Result.Trim());
                }
            }

            Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            object[] streams = root != null && root.ContainsKey("streams") ? root["streams"] as object[] : null;
            Dictionary<string, object> video = null;
            // Only the first stream whose codec_type is "video" is used.
            for (int i = 0; streams != null && i < streams.Length && video == null; i++)
            {
                Dictionary<string, object> stream = streams[i] as Dictionary<string, object>;
                if (string.Equals(ReadText(stream, "codec_type"), "video", StringComparison.Ordinal))
                {
                    video = stream;
                }
            }
            if (video == null)
            {
                throw new InvalidOperationException("The file has no video stream.");
            }

            VideoInfo info = new VideoInfo();
            info.SourcePath = inputPath;
            info.Width = (int)ReadNumber(video, "width");
            info.Height = (int)ReadNumber(video, "height");
            // avg_frame_rate can be "0/0", which ReadNumber turns into 0, and r_frame_rate is used
            // in that case.
            info.Fps = ReadNumber(video, "avg_frame_rate");
            if (info.Fps <= 0)
            {
                info.Fps = ReadNumber(video, "r_frame_rate");
            }
            // The container duration is preferred and the stream duration is the fallback; 0 means
            // unknown.
            info.DurationSeconds = ReadNumber(ReadObject(root, "format"), "duration");
            if (info.DurationSeconds <= 0)
            {
                info.DurationSeconds = ReadNumber(video, "duration");
            }

            // A missing rotation reads as 0. A rotation entry in side_data_list overrides the tag,
            // and the last such entry wins.
            info.Rotation = (int)ReadNumber(ReadObject(video, "tags"), "rotate");
            object[] sideData = video.ContainsKey("side_data_list") ? video["side_data_list"] as object[] : null;
            for (int i = 0; sideData != null && i < sideData.Length; i++)
            {
                Dictionary<string, object> item = sideData[i] as Dictionary<string, object>;
                if (item != null && item.ContainsKey("rotation"))
                {
                    info.Rotation = (int)ReadNumber(item, "rotation");
                }
            }
            return info;
        }

        private static Dictionary<string, object> ReadObject(Dictionary<string, object> values, string name)
        {
            return values != null && values.ContainsKey(name) ? values[name] as Dictionary<string, object> : null;
        }

        private static string ReadText(Dictionary<string, object> values, string name)
        {
            return values != null && values.ContainsKey(name) ? Convert.ToString(values[name], CultureInfo.InvariantCulture) : string.Empty;
        }

        // Reads plain numbers ("2.000000", "-90") and fractions ("30000/1001"); 0 when absent or unreadable.
        private static double ReadNumber(Dictionary<string, object> values, string name)
        {
            string[] parts = ReadText(values, name).Split('/');
            double numerator;
            double denominator = 1.0;
            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out numerator) ||
                (parts.Length == 2 && !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out denominator)) ||
                parts.Length > 2 || denominator == 0.0)
            {
                return 0.0;
            }
            return numerator / denominator;
        }
    }
}
