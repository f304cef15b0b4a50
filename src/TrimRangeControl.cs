/*
 * A Windows Forms slider that selects a start and an end time in seconds within a duration, drawn
 * as a track with two round handles and time labels. Every change, from property setters or mouse
 * drags, goes through SetRange, which normalizes the pair against the duration. Only drags raise
 * RangeChanged, and only when a value moved by more than 0.0001 seconds. On mouse down, a hit test
 * picks a drag mode and snapshots the range. Later moves convert the pointer x back to seconds and
 * compute new values from that snapshot.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TinyVideoCropperLab
{
    public sealed class TrimRangeControl : Control
    {
        /// <summary>
        /// Which part of the selection a mouse drag is moving: one handle, or the whole range.
        /// </summary>
        private enum DragMode
        {
            None = 0,
            Start = 1,
            End = 2,
            Range = 3
        }

        private const int LeftPadding = 12;
        private const int RightPadding = 12;
        private const int TrackHeight = 6;
        private const int ThumbRadius = 9;

        private double durationSeconds = 1.0;
        private double startSeconds;
        private double endSeconds = 1.0;
        private DragMode dragMode = DragMode.None;
        /// <summary>
        /// Snapshots taken at mouse down. A Range drag adds the pointer's total offset to these, so
        /// rounding does not build up across many moves.
        /// </summary>
        private double dragStartSeconds;
        private double dragEndSeconds;
        private double dragMouseSeconds;

        public event EventHandler RangeChanged;

        public TrimRangeControl()
        {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = Color.FromArgb(240, 244, 248);
            this.ForeColor = Color.FromArgb(32, 42, 54);
            this.TabStop = true;
        }

        public double DurationSeconds
        {
            get { return this.durationSeconds; }
            set
            {
                // A zero or negative duration disables the control: it then paints only a hint,
                // ignores the mouse and collapses the range to 0..0.
                this.durationSeconds = (value > 0.0) ? value : 0.0;
                if (this.durationSeconds > 0.0)
                {
                    if (this.endSeconds > this.durationSeconds)
                    {
                        this.endSeconds = this.durationSeconds;
                    }

                    if (this.startSeconds > this.endSeconds)
                    {
                        this.startSeconds = this.endSeconds;
                    }
                }
                else
                {
                    this.startSeconds = 0.0;
                    this.endSeconds = 0.0;
                }

                this.Invalidate();
            }
        }

        public double StartSeconds
        {
            get { return this.startSeconds; }
            // Setters pass false to SetRange, so setting values from code never raises
            // RangeChanged.
            set { this.SetRange(value, this.endSeconds, false); }
        }

        public double EndSeconds
        {
            get { return this.endSeconds; }
            set { this.SetRange(this.startSeconds, value, false); }
        }

        public void SetRange(double start, double end, bool raiseEvent)
        {
            this.NormalizeRange(ref start, ref end);
            // Compares the normalized values with the current ones. The control still repaints
            // when nothing changed.
            bool changed = Math.Abs(start - this.startSeconds) > 0.0001 || Math.Abs(end - this.endSeconds) > 0.0001;
            this.startSeconds = start;
            this.endSeconds = end;
            this.Invalidate();
            if (raiseEvent && changed)
            {
                this.OnRangeChanged(EventArgs.Empty);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.Clear(this.BackColor);

            Rectangle track = this.GetTrackRect();
            using (Brush baseBrush = new SolidBrush(Color.FromArgb(210, 218, 227)))
            using (Brush fillBrush = new SolidBrush(Color.FromArgb(0, 184, 194)))
            using (Pen borderPen = new Pen(Color.FromArgb(120, 134, 150)))
            {
                if (this.durationSeconds <= 0.0)
                {
                    using (StringFormat sf = new StringFormat())
                    using (Brush textBrush = new SolidBrush(Color.FromArgb(130, 140, 152)))
                    {
                        sf.Alignment = StringAlignment.Center;
                        sf.LineAlignment = StringAlignment.Center;
                        e.Graphics.DrawString("Trim slider becomes active after a video is loaded", this.Font, textBrush, this.ClientRectangle, sf);
                    }

                    return;
                }

                e.Graphics.FillRectangle(baseBrush, track);
                int startX = this.SecondsToX(this.startSeconds);
                int endX = this.SecondsToX(this.endSeconds);
                // The fill spans the two handles. When they coincide, the width is 0 and the fill
                // is skipped.
                Rectangle selected = Rectangle.FromLTRB(startX, track.Top, endX, track.Bottom);
                if (selected.Width > 0)
                {
                    e.Graphics.FillRectangle(fillBrush, selected);
                }

                e.Graphics.DrawRectangle(borderPen, track);
                // The handles are centred on the track's middle row, which is Top plus 3 for the 6
                // px track.
                this.DrawThumb(e.Graphics, startX, track.Top + track.Height / 2);
                this.DrawThumb(e.Graphics, endX, track.Top + track.Height / 2);
                this.DrawTimeLabel(e.Graphics, startX, track.Bottom + 4, VideoInfo.FormatTime(this.startSeconds));
                this.DrawTimeLabel(e.Graphics, endX, track.Bottom + 4, VideoInfo.FormatTime(this.endSeconds));
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!this.Enabled || this.durationSeconds <= 0.0 || e.Button != MouseButtons.Left)
            {
                return;
            }

            this.Focus();
            this.dragMode = this.HitTest(e.Location);
            this.dragMouseSeconds = this.XToSeconds(e.X);
            this.dragStartSeconds = this.startSeconds;
            this.dragEndSeconds = this.endSeconds;
            // A click on bare track grabs the nearer handle, and ties go to Start. The handle does
            // not jump to the click; it follows only once the mouse moves.
            if (this.dragMode == DragMode.None)
            {
                double distanceStart = Math.Abs(this.dragMouseSeconds - this.startSeconds);
                double distanceEnd = Math.Abs(this.dragMouseSeconds - this.endSeconds);
                this.dragMode = (distanceStart <= distanceEnd) ? DragMode.Start : DragMode.End;
            }

            // Capture keeps mouse moves coming while the pointer leaves the control, so a drag can
            // run past the ends.
            this.Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!this.Enabled || this.durationSeconds <= 0.0)
            {
                this.Cursor = Cursors.Default;
                return;
            }

            if (this.dragMode == DragMode.None)
            {
                this.Cursor = CursorForMode(this.HitTest(e.Location));
                return;
            }

            double seconds = this.XToSeconds(e.X);
            double delta = seconds - this.dragMouseSeconds;
            if (this.dragMode == DragMode.Start && this.dragStartSeconds == this.dragEndSeconds && this.startSeconds == this.endSeconds && seconds > this.endSeconds)
            {
                // The handles met when the drag began and the start handle won the hit test: moving right takes the end handle.
                this.dragMode = DragMode.End;
            }

            // The whole range shifts by the pointer delta, and an overshoot pushes the range back
            // so its length is kept. With a duration of 10, dragging 2..5 by -3 gives -1..2, which
            // becomes 0..3. Dragging 6..9 by +2 gives 8..11, which shifts back to 7..10.
            if (this.dragMode == DragMode.Range)
            {
                double newStart = this.dragStartSeconds + delta;
                double newEnd = this.dragEndSeconds + delta;
                if (newStart < 0.0)
                {
                    newEnd -= newStart;
                    newStart = 0.0;
                }

                if (newEnd > this.durationSeconds)
                {
                    double shift = newEnd - this.durationSeconds;
                    newStart -= shift;
                    newEnd = this.durationSeconds;
                    // After the shift back, the start is still kept at or above zero.
                    if (newStart < 0.0)
                    {
                        newStart = 0.0;
                    }
                }

                this.SetRange(newStart, newEnd, true);
            }
            else if (this.dragMode == DragMode.Start)
            {
                double newStart = seconds;
                if (newStart < 0.0)
                {
                    newStart = 0.0;
                }

                // A handle can meet the other handle but never pass it, so the start never exceeds
                // the end.
                if (newStart > this.endSeconds)
                {
                    newStart = this.endSeconds;
                }

                this.SetRange(newStart, this.endSeconds, true);
            }
            else if (this.dragMode == DragMode.End)
            {
                double newEnd = seconds;
                if (newEnd > this.durationSeconds)
                {
                    newEnd = this.durationSeconds;
                }

                if (newEnd < this.startSeconds)
                {
                    newEnd = this.startSeconds;
                }

                this.SetRange(this.startSeconds, newEnd, true);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (this.dragMode != DragMode.None)
            {
                this.dragMode = DragMode.None;
                this.Capture = false;
                this.Invalidate();
            }
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Losing capture in any way, not only on mouse up, ends the drag, so later moves only
            // update the cursor.
            this.dragMode = DragMode.None;
        }

        private void DrawThumb(Graphics graphics, int x, int centerY)
        {
            // The thumb is an 18 px circle with a white ring and an inner accent disc inset by 3
            // px.
            Rectangle thumb = new Rectangle(x - ThumbRadius, centerY - ThumbRadius, ThumbRadius * 2, ThumbRadius * 2);
            using (Brush fill = new SolidBrush(Color.FromArgb(255, 255, 255)))
            using (Brush accent = new SolidBrush(Color.FromArgb(0, 184, 194)))
            using (Pen border = new Pen(Color.FromArgb(42, 55, 68)))
            {
                graphics.FillEllipse(fill, thumb);
                graphics.FillEllipse(accent, new Rectangle(thumb.X + 3, thumb.Y + 3, thumb.Width - 6, thumb.Height - 6));
                graphics.DrawEllipse(border, thumb);
            }
        }

        private void DrawTimeLabel(Graphics graphics, int x, int y, string text)
        {
            Size size = TextRenderer.MeasureText(text, this.Font);
            // Centres the label horizontally under the handle's x position.
            Rectangle rect = new Rectangle(x - size.Width / 2, y, size.Width, size.Height);
            TextRenderer.DrawText(graphics, text, this.Font, rect, this.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }

        private Rectangle GetTrackRect()
        {
            // The track sits 8 px above the vertical centre and at least 6 px from the top. Its
            // width stays at least 1, which keeps the division in XToSeconds defined.
            int y = Math.Max(6, this.ClientSize.Height / 2 - 8);
            return new Rectangle(LeftPadding, y, Math.Max(1, this.ClientSize.Width - LeftPadding - RightPadding), TrackHeight);
        }

        private int SecondsToX(double seconds)
        {
            Rectangle track = this.GetTrackRect();
            if (this.durationSeconds <= 0.0 || track.Width <= 0)
            {
                return track.Left;
            }

            // With a duration of 60, a track width of 200 and a left edge of 12, 15 seconds gives
            // a fraction of 0.25, so x is 12 + 50 = 62.
            double fraction = seconds / this.durationSeconds;
            if (fraction < 0.0)
            {
                fraction = 0.0;
            }
            else if (fraction > 1.0)
            {
                fraction = 1.0;
            }

            return track.Left + (int)Math.Round(track.Width * fraction);
        }

        private double XToSeconds(int x)
        {
            Rectangle track = this.GetTrackRect();
            if (this.durationSeconds <= 0.0 || track.Width <= 0)
            {
                return 0.0;
            }

            // This is the inverse of SecondsToX: x=62 maps back to 15 seconds. Positions left or
            // right of the track clamp to 0 or to the duration.
            double fraction = (double)(x - track.Left) / track.Width;
            if (fraction < 0.0)
            {
                fraction = 0.0;
            }
            else if (fraction > 1.0)
            {
                fraction = 1.0;
            }

            return this.durationSeconds * fraction;
        }

        private DragMode HitTest(Point location)
        {
            if (this.durationSeconds <= 0.0)
            {
                return DragMode.None;
            }

            int startX = this.SecondsToX(this.startSeconds);
            int endX = this.SecondsToX(this.endSeconds);
            // The top is track.Top + 3 - ThumbRadius, the same as the drawn thumb's centre minus
            // its radius, so the hit box matches the painted circle.
            Rectangle startRect = new Rectangle(startX - ThumbRadius, this.GetTrackRect().Top - ThumbRadius + 3, ThumbRadius * 2, ThumbRadius * 2);
            Rectangle endRect = new Rectangle(endX - ThumbRadius, this.GetTrackRect().Top - ThumbRadius + 3, ThumbRadius * 2, ThumbRadius * 2);
            // The band between the handles reaches 4 px above the track and 8 px below it, which
            // takes in part of the label area.
            Rectangle middleRect = Rectangle.FromLTRB(Math.Min(startX, endX), this.GetTrackRect().Top - 4, Math.Max(startX, endX), this.GetTrackRect().Bottom + 8);

            // Start is tested first, so it wins when the handles overlap. OnMouseMove hands the
            // drag to End when it then moves right.
            if (startRect.Contains(location))
            {
                return DragMode.Start;
            }

            if (endRect.Contains(location))
            {
                return DragMode.End;
            }

            if (middleRect.Contains(location))
            {
                return DragMode.Range;
            }

            return DragMode.None;
        }

        private static Cursor CursorForMode(DragMode mode)
        {
            if (mode == DragMode.Range)
            {
                return Cursors.SizeAll;
            }

            if (mode == DragMode.Start || mode == DragMode.End)
            {
                return Cursors.SizeWE;
            }

            return Cursors.Default;
        }

        private void NormalizeRange(ref double start, ref double end)
        {
            // Without a duration, the range is forced to 0..0 whatever was passed in.
            if (this.durationSeconds <= 0.0)
            {
                start = 0.0;
                end = 0.0;
                return;
            }

            // A NaN or infinite start becomes 0, and a NaN or infinite end becomes the full
            // duration.
            if (double.IsNaN(start) || double.IsInfinity(start))
            {
                start = 0.0;
            }

            if (double.IsNaN(end) || double.IsInfinity(end))
            {
                end = this.durationSeconds;
            }

            if (start < 0.0)
            {
                start = 0.0;
            }

            if (end < 0.0)
            {
                end = 0.0;
            }

            if (start > this.durationSeconds)
            {
                start = this.durationSeconds;
            }

            if (end > this.durationSeconds)
            {
                end = this.durationSeconds;
            }

            // An inverted pair keeps the start: SetRange(8, 3) with a duration of 10 gives 8..8.
            if (end < start)
            {
                end = start;
            }
        }

        private void OnRangeChanged(EventArgs e)
        {
            // The handler is copied to a local before the null check, so the test and the call use
            // the same delegate.
            EventHandler handler = this.RangeChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
