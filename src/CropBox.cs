/*
 * A mutable rectangle in video pixel coordinates that other code creates, clones and stores. Clamp
 * fits the box to a frame in place. NormalizeForH264 works on a clone: it clamps, then rounds
 * every value down to an even number, so the caller's box is left unchanged.
 */
using System.Drawing;

namespace TinyVideoCropperLab
{
    public sealed class CropBox
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public CropBox()
        {
        }

        public CropBox(int x, int y, int width, int height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }

        public bool IsEmpty
        {
            get { return this.Width <= 0 || this.Height <= 0; }
        }

        public Rectangle ToRectangle()
        {
            return new Rectangle(this.X, this.Y, this.Width, this.Height);
        }

        public CropBox Clone()
        {
            return new CropBox(this.X, this.Y, this.Width, this.Height);
        }

        /// <summary>
        /// Clamp first flips negative sizes into positive extents and then trims to the frame. For
        /// example, X=10 and Width=-30 becomes X=-20 and Width=30, which is then trimmed to X=0 and
        /// Width=10.
        /// </summary>
        public void Clamp(int videoWidth, int videoHeight)
        {
            if (videoWidth < 1 || videoHeight < 1)
            {
                this.X = 0;
                this.Y = 0;
                this.Width = 0;
                this.Height = 0;
                return;
            }

            if (this.Width < 0)
            {
                this.X += this.Width;
                this.Width = -this.Width;
            }

            if (this.Height < 0)
            {
                this.Y += this.Height;
                this.Height = -this.Height;
            }

            if (this.X < 0)
            {
                this.Width += this.X;
                this.X = 0;
            }

            if (this.Y < 0)
            {
                this.Height += this.Y;
                this.Y = 0;
            }

            // An origin past the frame is pinned to the last column with zero width, so the box
            // ends up empty rather than outside the frame.
            if (this.X >= videoWidth)
            {
                this.X = videoWidth - 1;
                this.Width = 0;
            }

            if (this.Y >= videoHeight)
            {
                this.Y = videoHeight - 1;
                this.Height = 0;
            }

            if (this.X + this.Width > videoWidth)
            {
                this.Width = videoWidth - this.X;
            }

            if (this.Y + this.Height > videoHeight)
            {
                this.Height = videoHeight - this.Y;
            }

            if (this.Width < 0)
            {
                this.Width = 0;
            }

            if (this.Height < 0)
            {
                this.Height = 0;
            }
        }

        public CropBox NormalizeForH264(int videoWidth, int videoHeight)
        {
            CropBox result = this.Clone();
            result.Clamp(videoWidth, videoHeight);

            result.X = MakeEven(result.X);
            result.Y = MakeEven(result.Y);
            result.Width = MakeEven(result.Width);
            result.Height = MakeEven(result.Height);

            // When either side rounds below 2, the method returns an all-zero box instead of a
            // sliver. For example, a 3x1 box becomes 2x0 and so comes back empty.
            if (result.Width < 2 || result.Height < 2)
            {
                return new CropBox();
            }

            if (result.X + result.Width > videoWidth)
            {
                result.Width = MakeEven(videoWidth - result.X);
            }

            if (result.Y + result.Height > videoHeight)
            {
                result.Height = MakeEven(videoHeight - result.Y);
            }

            if (result.Width < 2 || result.Height < 2)
            {
                return new CropBox();
            }

            return result;
        }

        /// <summary>
        /// Negative input counts as zero, and odd values round down: 7 gives 6, 8 stays 8.
        /// </summary>
        public static int MakeEven(int value)
        {
            if (value < 0)
            {
                value = 0;
            }

            return value - (value % 2);
        }
    }
}
