using System;
using System.IO;
using Xunit;

namespace TinyVideoCropperLab.Tests
{
    public class VideoProbeTests
    {
        [Fact]
        public void RotationMetadataIsRead()
        {
            string rotated = Desktop.Clip("rotated.mp4", "-i \"" + Desktop.TwoSeconds + "\" -metadata:s:v:0 rotate=90 -c copy");
            VideoInfo info = VideoProbe.Probe(Desktop.Ffprobe, rotated);
            Assert.NotEqual(0, info.Rotation);
            Assert.Equal(25.0, info.Fps, 3);
        }

        [Fact]
        public void FilesWithoutVideoAreRefused()
        {
            string text = Path.Combine(Desktop.Folder, "notes.mp4");
            Directory.CreateDirectory(Desktop.Folder);
            File.WriteAllText(text, "not a video");
            Assert.Throws<InvalidOperationException>(delegate { VideoProbe.Probe(Desktop.Ffprobe, text); });

            string audio = Desktop.Clip("audio.m4a", "-f lavfi -i sine -t 1");
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(delegate { VideoProbe.Probe(Desktop.Ffprobe, audio); });
            Assert.Contains("no video stream", error.Message);
        }
    }
}
