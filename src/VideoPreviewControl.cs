/*
 * A Windows Forms control that shows a still preview image scaled to fit and lets the user draw,
 * move or resize a crop box kept in video pixel coordinates. On mouse down, a hit test against the
 * box's corner handles and interior picks a drag mode, and the pointer position and current box
 * are snapshotted. Each later move rebuilds the box from that snapshot, clamps it to the frame,
 * repaints and raises CropChanged. An optional aspect lock limits drawing and corner resizing to a
 * width-to-height ratio. The control owns the preview image it is given and disposes it when it is
 * replaced, cleared or the control is disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TinyVideoCropperLab
{
    public sealed class VideoPreviewControl : Control
    {
        /// <summary>
        /// The edge length, in control pixels, of the square handles centred on each crop corner.
        /// </summary>
        private const int HandleSize = 10;
        /// <summary>
        /// Drag modes are plain ints. HitTest returns one of them, and GetResizeAnchor and
        /// CursorForMode branch on them.
        /// </summary>
        private const int ModeNone = 0;
        private const int ModeDraw = 1;
        private const int ModeMove = 2;
        private const int ModeResizeTopLeft = 3;
        private const int ModeResizeTopRight = 4;
        private const int ModeResizeBottomLeft = 5;
        private const int ModeResizeBottomRight = 6;

        private Image previewImage;
        private int videoWidth;
        private int videoHeight;
        private CropBox cropBox;
        private bool cropAspectLocked;
        private double cropAspectRatio;
        private int dragMode;
        /// <summary>
        /// The pointer in video pixels and a copy of the box, both taken at mouse down. Moves and
        /// resizes are computed from these, not from the previous move.
        /// </summary>
        private Point dragStartVideo;
        private CropBox dragStartCrop;

        public event EventHandler CropChanged;

        public VideoPreviewControl()
        {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = Color.FromArgb(24, 29, 36);
            this.ForeColor = Color.FromArgb(224, 232, 242);
            this.cropBox = new CropBox();
            this.videoWidth = 0;
            this.videoHeight = 0;
            this.cropAspectLocked = false;
            this.cropAspectRatio = 0.0;
            this.TabStop = true;
        }

        public CropBox Crop
        {
            get
            {
                // Returns a clone, so callers can edit the result without changing the control's
                // box.
                if (this.cropBox != null)
                {
                    return this.cropBox.Clone();
                }

                return new CropBox();
            }
        }

        public bool HasVideo
        {
            // Gates all mouse interaction: drawing needs an image and positive video dimensions.
            get { return this.previewImage != null && this.videoWidth > 0 && this.videoHeight > 0; }
        }

        public bool CropAspectLocked
        {
            get { return this.cropAspectLocked; }
            set { this.cropAspectLocked = value; }
        }

        public double CropAspectRatio
        {
            get { return this.cropAspectRatio; }
            // A value of zero or below is stored as 0, which leaves aspect locking off even when
            // CropAspectLocked is true.
            set { this.cropAspectRatio = (value > 0.0) ? value : 0.0; }
        }

        public void SetVideo(Image image, int width, int height)
        {
            // The previous image is disposed before the new one is taken in, and the crop resets
            // to empty with CropChanged raised.
            if (this.previewImage != null)
            {
                this.previewImage.Dispose();
            }

            this.previewImage = image;
            this.videoWidth = width;
            this.videoHeight = height;
            this.cropBox = new CropBox();
            this.Invalidate();
            this.RaiseCropChanged();
        }

        public void ClearVideo()
        {
            if (this.previewImage != null)
            {
                this.previewImage.Dispose();
                this.previewImage = null;
            }

            this.videoWidth = 0;
            this.videoHeight = 0;
            this.cropBox = new CropBox();
            this.Invalidate();
            this.RaiseCropChanged();
        }

        public void SetCrop(CropBox crop, bool raiseEvent)
        {
            if (crop == null)
            {
                this.cropBox = new CropBox();
            }
            else
            {
                this.cropBox = crop.Clone();
            }

            // The crop is clamped to the current video size. With no video loaded, the sizes are 0
            // and the box is zeroed.
            this.cropBox.Clamp(this.videoWidth, this.videoHeight);
            this.Invalidate();
            if (raiseEvent)
            {
                this.RaiseCropChanged();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.previewImage != null)
                {
                    this.previewImage.Dispose();
                    this.previewImage = null;
                }
            }

            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            e.Graphics.Clear(this.BackColor);

            Rectangle imageBounds = this.GetImageBounds();
            // Without an image or a usable display area, only a hint is drawn.
            if (this.previewImage == null || imageBounds.Width <= 0 || imageBounds.Height <= 0)
            {
                using (Brush b = new SolidBrush(Color.FromArgb(150, this.ForeColor)))
                {
                    using (StringFormat sf = new StringFormat())
                    {
                        sf.Alignment = StringAlignment.Center;
                        sf.LineAlignment = StringAlignment.Center;
                        e.Graphics.DrawString("Open a video to preview and draw a crop box", this.Font, b, this.ClientRectangle, sf);
                    }
                }

                return;
            }

            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(this.previewImage, imageBounds);
            using (Pen border = new Pen(Color.FromArgb(90, 116, 130, 146)))
            {
                e.Graphics.DrawRectangle(border, imageBounds);
            }

            // An empty box draws no overlay, so the whole image shows undimmed.
            if (this.cropBox != null && !this.cropBox.IsEmpty)
            {
                Rectangle cropRect = this.VideoToControl(this.cropBox);
                this.DrawCropOverlay(e.Graphics, imageBounds, cropRect);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !this.HasVideo)
            {
                return;
            }

            this.Focus();
            this.dragStartVideo = this.ControlToVideo(e.Location);
            // The box is snapshotted before it may be replaced, so a move or resize starts from
            // the pre-click box.
            this.dragStartCrop = this.cropBox.Clone();
            this.dragMode = this.HitTest(e.Location);
            // A click outside the box and its handles starts a new box at the click point, with
            // zero size.
            if (this.dragMode == ModeNone)
            {
                this.dragMode = ModeDraw;
                this.cropBox = new CropBox(this.dragStartVideo.X, this.dragStartVideo.Y, 0, 0);
            }

            this.Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!this.HasVideo)
            {
                this.Cursor = Cursors.Default;
                return;
            }

            if (this.dragMode == ModeNone)
            {
                this.Cursor = CursorForMode(this.HitTest(e.Location));
                return;
            }

            Point current = this.ControlToVideo(e.Location);
            if (this.dragMode == ModeDraw)
            {
                this.cropBox = this.CreateCropFromAnchor(this.dragStartVideo, current);
            }
            else if (this.dragMode == ModeMove)
            {
                int dx = current.X - this.dragStartVideo.X;
                int dy = current.Y - this.dragStartVideo.Y;
                // The box moves by the pointer's total offset from the snapshot, and the clamp
                // that follows trims it at the frame edge instead of stopping it. On a frame 1920
                // wide, a 200-wide box moved to X=1800 gets a width of 120. Dragging back restores
                // 200, because each move starts again from the snapshot.
                this.cropBox = new CropBox(this.dragStartCrop.X + dx, this.dragStartCrop.Y + dy, this.dragStartCrop.Width, this.dragStartCrop.Height);
            }
            else
            {
                this.ResizeCrop(current);
            }

            // The box is clamped and CropChanged is raised on every mouse move during a drag, not
            // only on release.
            this.cropBox.Clamp(this.videoWidth, this.videoHeight);
            this.Invalidate();
            this.RaiseCropChanged();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (this.dragMode != ModeNone)
            {
                this.cropBox.Clamp(this.videoWidth, this.videoHeight);
                this.dragMode = ModeNone;
                this.Capture = false;
                this.Invalidate();
                this.RaiseCropChanged();
            }
        }

        private void ResizeCrop(Point current)
        {
            Point anchor = this.GetResizeAnchor();
            this.cropBox = this.CreateCropFromAnchor(anchor, current);
        }

        /// <summary>
        /// The anchor is the corner opposite the grabbed handle, taken from the snapshot, so that
        /// corner stays fixed. The bottom-right case falls through to the top-left anchor.
        /// </summary>
        private Point GetResizeAnchor()
        {
            if (this.dragMode == ModeResizeTopLeft)
            {
                return new Point(this.dragStartCrop.X + this.dragStartCrop.Width, this.dragStartCrop.Y + this.dragStartCrop.Height);
            }

            if (this.dragMode == ModeResizeTopRight)
            {
                return new Point(this.dragStartCrop.X, this.dragStartCrop.Y + this.dragStartCrop.Height);
            }

            if (this.dragMode == ModeResizeBottomLeft)
            {
                return new Point(this.dragStartCrop.X + this.dragStartCrop.Width, this.dragStartCrop.Y);
            }

            return new Point(this.dragStartCrop.X, this.dragStartCrop.Y);
        }

        private CropBox CreateCropFromAnchor(Point anchor, Point current)
        {
            // The size comes from the absolute offsets, and the signs decide which side of the
            // anchor the box extends to.
            int dx = current.X - anchor.X;
            int dy = current.Y - anchor.Y;
            int width = Math.Abs(dx);
            int height = Math.Abs(dy);

            // When the pointer is back on the anchor, the result is a zero-size box, which IsEmpty
            // reports as empty, so nothing is drawn.
            if (width <= 0 && height <= 0)
            {
                return new CropBox(anchor.X, anchor.Y, 0, 0);
            }

            // The dimension that is too large for the ratio shrinks to fit, and an axis that is
            // zero is derived from the other. With a ratio of 16/9, a 400x300 drag gives 400/1.778
            // = 225 for the height, made even to 224.
            if (this.cropAspectLocked && this.cropAspectRatio > 0.0)
            {
                if (width <= 0)
                {
                    width = CropBox.MakeEven((int)Math.Round(height * this.cropAspectRatio));
                }
                else if (height <= 0)
                {
                    height = CropBox.MakeEven((int)Math.Round(width / this.cropAspectRatio));
                }
                else
                {
                    double ratio = (double)width / height;
                    if (ratio > this.cropAspectRatio)
                    {
                        width = CropBox.MakeEven((int)Math.Round(height * this.cropAspectRatio));
                    }
                    else
                    {
                        height = CropBox.MakeEven((int)Math.Round(width / this.cropAspectRatio));
                    }
                }
            }

            // Each side is raised to at least 2, so a drag along one axis still gives a thin box.
            // This happens after the aspect step, so a small locked box can break the ratio.
            if (width < 2)
            {
                width = 2;
            }

            if (height < 2)
            {
                height = 2;
            }

            // A negative offset places the box left of or above the anchor, so dragging in any
            // direction works.
            int x = (dx < 0) ? anchor.X - width : anchor.X;
            int y = (dy < 0) ? anchor.Y - height : anchor.Y;
            return new CropBox(x, y, width, height);
        }

        private int HitTest(Point point)
        {
            if (this.cropBox == null || this.cropBox.IsEmpty)
            {
                return ModeNone;
            }

            Rectangle crop = this.VideoToControl(this.cropBox);
            // Hit testing runs in control pixels. The corners are tested before the interior and
            // in the order top-left, top-right, bottom-left, bottom-right, so that order wins when
            // the handles of a tiny box overlap.
            Rectangle topLeft = HandleRect(crop.Left, crop.Top);
            if (topLeft.Contains(point))
            {
                return ModeResizeTopLeft;
            }

            Rectangle topRight = HandleRect(crop.Right, crop.Top);
            if (topRight.Contains(point))
            {
                return ModeResizeTopRight;
            }

            Rectangle bottomLeft = HandleRect(crop.Left, crop.Bottom);
            if (bottomLeft.Contains(point))
            {
                return ModeResizeBottomLeft;
            }

            Rectangle bottomRight = HandleRect(crop.Right, crop.Bottom);
            if (bottomRight.Contains(point))
            {
                return ModeResizeBottomRight;
            }

            if (crop.Contains(point))
            {
                return ModeMove;
            }

            return ModeNone;
        }

        private static Cursor CursorForMode(int mode)
        {
            if (mode == ModeMove)
            {
                return Cursors.SizeAll;
            }

            if (mode == ModeResizeTopLeft || mode == ModeResizeBottomRight)
            {
                return Cursors.SizeNWSE;
            }

            if (mode == ModeResizeTopRight || mode == ModeResizeBottomLeft)
            {
                return Cursors.SizeNESW;
            }

            // The cross cursor outside the box signals that pressing there draws a new box.
            return Cursors.Cross;
        }

        private void DrawCropOverlay(Graphics graphics, Rectangle imageBounds, Rectangle cropRect)
        {
            // The region is the image minus the crop, so only the area outside the box is
            // darkened.
            using (Region darken = new Region(imageBounds))
            {
                darken.Exclude(cropRect);
                using (Brush b = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
                {
                    graphics.FillRegion(b, darken);
                }
            }

            using (Pen border = new Pen(Color.FromArgb(0, 212, 220), 2.0f))
            {
                border.DashStyle = DashStyle.Dash;
                graphics.DrawRectangle(border, cropRect);
            }

            using (Brush fill = new SolidBrush(Color.FromArgb(0, 184, 194)))
            {
                using (Pen edge = new Pen(Color.FromArgb(6, 22, 34), 2.0f))
                {
                    DrawHandle(graphics, fill, edge, cropRect.Left, cropRect.Top);
                    DrawHandle(graphics, fill, edge, cropRect.Right, cropRect.Top);
                    DrawHandle(graphics, fill, edge, cropRect.Left, cropRect.Bottom);
                    DrawHandle(graphics, fill, edge, cropRect.Right, cropRect.Bottom);
                }
            }
        }

        private static void DrawHandle(Graphics graphics, Brush fill, Pen border, int x, int y)
        {
            Rectangle handle = HandleRect(x, y);
            graphics.FillRectangle(fill, handle);
            graphics.DrawRectangle(border, handle);
        }

        private static Rectangle HandleRect(int x, int y)
        {
            return new Rectangle(x - (HandleSize / 2), y - (HandleSize / 2), HandleSize, HandleSize);
        }

        private Rectangle GetImageBounds()
        {
            if (this.videoWidth <= 0 || this.videoHeight <= 0)
            {
                return Rectangle.Empty;
            }

            // The image is fitted inside a 14 px margin with one scale for both axes, which keeps
            // its aspect ratio, and centred. A 1920x1080 video in an 800x600 control has 772x572
            // available, so the scale is min(0.402, 0.530) = 0.402. The display is then 772x434 at
            // (14, 83).
            int outerMargin = 14;
            int availableWidth = Math.Max(1, this.ClientSize.Width - outerMargin * 2);
            int availableHeight = Math.Max(1, this.ClientSize.Height - outerMargin * 2);
            double scale = Math.Min((double)availableWidth / this.videoWidth, (double)availableHeight / this.videoHeight);
            int width = Math.Max(1, (int)Math.Round(this.videoWidth * scale));
            int height = Math.Max(1, (int)Math.Round(this.videoHeight * scale));
            int x = (this.ClientSize.Width - width) / 2;
            int y = (this.ClientSize.Height - height) / 2;
            return new Rectangle(x, y, width, height);
        }

        private Rectangle VideoToControl(CropBox crop)
        {
            Rectangle imageBounds = this.GetImageBounds();
            if (imageBounds.Width <= 0 || imageBounds.Height <= 0 || this.videoWidth <= 0 || this.videoHeight <= 0)
            {
                return Rectangle.Empty;
            }

            // Video pixels are scaled by the ratio of the displayed size to the video size and
            // offset by the image origin. Rounding can shift an edge by a pixel.
            int x = imageBounds.Left + (int)Math.Round(crop.X * (double)imageBounds.Width / this.videoWidth);
            int y = imageBounds.Top + (int)Math.Round(crop.Y * (double)imageBounds.Height / this.videoHeight);
            int w = (int)Math.Round(crop.Width * (double)imageBounds.Width / this.videoWidth);
            int h = (int)Math.Round(crop.Height * (double)imageBounds.Height / this.videoHeight);
            return new Rectangle(x, y, w, h);
        }

        private Point ControlToVideo(Point point)
        {
            Rectangle imageBounds = this.GetImageBounds();
            if (imageBounds.Width <= 0 || imageBounds.Height <= 0 || this.videoWidth <= 0 || this.videoHeight <= 0)
            {
                return Point.Empty;
            }

            // This is the inverse of VideoToControl. It clamps to 0..videoWidth inclusive, so
            // pressing at the right or bottom edge reaches the full frame size.
            int x = (int)Math.Round((point.X - imageBounds.Left) * (double)this.videoWidth / imageBounds.Width);
            int y = (int)Math.Round((point.Y - imageBounds.Top) * (double)this.videoHeight / imageBounds.Height);
            x = Math.Max(0, Math.Min(this.videoWidth, x));
            y = Math.Max(0, Math.Min(this.videoHeight, y));
            return new Point(x, y);
        }

        private void RaiseCropChanged()
        {
            if (this.CropChanged != null)
            {
                this.CropChanged(this, EventArgs.Empty);
            }
        }
    }
}
