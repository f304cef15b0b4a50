using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TinyVideoCropperLab
{
    public sealed class VideoInfo
    {
        public string SourcePath;
        public int Width;
        public int Height;
        public double DurationSeconds;
        public double Fps;
        public int Rotation;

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
}
