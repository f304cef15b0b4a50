/*
 * Saves a CRF of 52, one past the 0..51 range, and expects Load to turn it into 18.
 */
using Xunit;

namespace TinyVideoCropperLab.Tests
{
    [Collection("Desktop")]
    public class RegistrySettingsTests
    {
        [Fact]
        public void StoredCrfOutsideItsRangeLoadsAsDefault()
        {
            RegistrySettings settings = new RegistrySettings();
            settings.DefaultCrf = 52;
            settings.Save();
            Assert.Equal(18, RegistrySettings.Load().DefaultCrf);
        }
    }
}
