/*
 * Holds the executable path and argument list of one ffmpeg run, with its command-line text built
 * by FfmpegRunner's quoting helpers, plus FfmpegOptions, a plain field bag of trim, crop, resize,
 * audio and encoder settings.
 */
using System.Collections.Generic;

namespace TinyVideoCropperLab
{
    public sealed class FfmpegCommand
    {
        public string FileName;
        public List<string> Arguments;
        public bool HasOperations;

        public FfmpegCommand()
        {
            // The list is created here, so callers can add arguments without checking for null.
            this.Arguments = new List<string>();
        }

        public string ArgumentsString
        {
            get { return FfmpegRunner.BuildArgumentsString(this.Arguments); }
        }

        public string CommandLine
        {
            get { return FfmpegRunner.QuoteArgument(this.FileName) + " " + this.ArgumentsString; }
        }
    }

    public sealed class FfmpegOptions
    {
        public string FfmpegPath;
        public string InputPath;
        public string OutputPath;
        public string StartTime;
        public string EndTime;
        public double SourceDurationSeconds;
        public bool UseCrop;
        public CropBox Crop;
        public bool ResizeEnabled;
        public int ResizeWidth;
        public int ResizeHeight;
        public bool CopyAudio;
        public bool RemoveAudio;
        public int Crf;
        public string Preset;
        public int VideoWidth;
        public int VideoHeight;
    }
}
