/*
 * Requires FfmpegRunner's own command-generation self-check to report success.
 */
using Xunit;

namespace TinyVideoCropperLab.Tests
{
    public class SelfCheckTests
    {
        [Fact]
        public void CommandGenerationSelfCheckPasses()
        {
            Assert.True(FfmpegRunner.RunCommandGenerationTests());
        }
    }
}
