/*
 * Checks VideoProbe against generated files: one with rotation metadata, a text file, an
 * audio-only file, and a transport stream with damaged packets. It also checks that making a
 * preview of the damaged stream returns false.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace TinyVideoCropperLab.Tests
{
    public class VideoProbeTests
    {
        [Fact]
        public void RotationMetadataIsRead()
        {
            // The two-second clip is remuxed without re-encoding, adding rotate metadata to the
            // first video stream. The 25 fps rate must survive.
            string rotated = Desktop.Clip("rotated.mp4", "-i \"" + Desktop.TwoSeconds + "\" -metadata:s:v:0 rotate=90 -c copy");
            VideoInfo info = VideoProbe.Probe(Desktop.Ffprobe, rotated);
            Assert.NotEqual(0, info.Rotation);
            Assert.Equal(25.0, info.Fps, 3);
        }

        [Fact]
        public void FilesWithoutVideoAreRefused()
        {
            // A text file given an .mp4 name must be refused.
            string text = Path.Combine(Desktop.Folder, "notes.mp4");
            Directory.CreateDirectory(Desktop.Folder);
            File.WriteAllText(text, "not a video");
            Assert.Throws<InvalidOperationException>(delegate { VideoProbe.Probe(Desktop.Ffprobe, text); });

            // An audio-only file gets a message that names the missing video stream.
            string audio = Desktop.Clip("audio.m4a", "-f lavfi -i sine -t 1");
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(delegate { VideoProbe.Probe(Desktop.Ffprobe, audio); });
            Assert.Contains("no video stream", error.Message);
        }

        [Fact]
        public async Task ADamagedFileThatFloodsTheErrorOutputIsProbedAndRefusedAPreview()
        {
            // Ten seconds at 100 fps, with eight slices per frame, in a transport stream.
            string clip = Desktop.Clip("flood.ts", "-f lavfi -i testsrc=size=320x240:rate=100 -t 10 -c:v libx264 -preset ultrafast -x264-params slices=8 -f mpegts");
            byte[] data = File.ReadAllBytes(clip);
            // The first three 188-byte packets are left alone. After that, within each packet
            // every byte at offset 24 or more whose offset ends in 4 is overwritten with a value
            // from 1 to 255.
            for (int i = 3 * 188; i < data.Length; i++)
            {
                if (i % 188 >= 24 && i % 188 % 10 == 4)
                {
                    data[i] = (byte)(i * 37 % 255 + 1);
                }
            }
            string damaged = Path.Combine(Desktop.Folder, "damaged.ts");
            File.WriteAllBytes(damaged, data);

            string previewError = null;
            // Each task runs on the thread pool. WhenAny returns the task itself only if it
            // finishes within the 30-second delay.
            Task<VideoInfo> probe = Task.Run(delegate { return VideoProbe.Probe(Desktop.Ffprobe, damaged); });
            Task<bool> preview = Task.Run(delegate { return FfmpegRunner.CreatePreviewFrame(Desktop.Ffmpeg, damaged, damaged + ".png", 10.0, out previewError); });
            Assert.Same(probe, await Task.WhenAny(probe, Task.Delay(30000)));
            Assert.Same(preview, await Task.WhenAny(preview, Task.Delay(30000)));
            Assert.False(await preview);
            // The preview error is expected to carry the h264 decoder's log prefix.
            Assert.Contains("[h264 @", previewError);
        }
    }
}
