/*
 * Checks CropBox clamping and H.264 normalisation against a 320x240 frame, comparing each result
 * through ToRectangle.
 */
using Xunit;

namespace TinyVideoCropperLab.Tests
{
    public class CropBoxTests
    {
        [Fact]
        public void ClampFlipsNegativeSizesAndCutsToTheFrame()
        {
            // A box drawn up and left from (100,90) by 40x30 is expected to become the span
            // 60..100 by 60..90.
            CropBox flipped = new CropBox(100, 90, -40, -30);
            flipped.Clamp(320, 240);
            Assert.Equal(new CropBox(60, 60, 40, 30).ToRectangle(), flipped.ToRectangle());

            CropBox past = new CropBox(-10, 200, 100, 100);
            past.Clamp(320, 240);
            Assert.Equal(new CropBox(0, 200, 90, 40).ToRectangle(), past.ToRectangle());
        }

        [Fact]
        public void NormalizeForH264MakesEvenValuesOrEmpty()
        {
            Assert.Equal(new CropBox(10, 20, 100, 80).ToRectangle(), new CropBox(11, 21, 101, 81).NormalizeForH264(320, 240).ToRectangle());
            // Width 3 and height 1 leave too little once made even, so the box is expected to come
            // back empty.
            Assert.True(new CropBox(10, 10, 3, 1).NormalizeForH264(320, 240).IsEmpty);
        }
    }
}
