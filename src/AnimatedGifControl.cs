/*
 * Assigning an image registers OnFrameChanged with ImageAnimator, and assigning another or
 * disposing unregisters it. The callback only posts Invalidate to the UI thread. OnPaint then
 * moves the image to its current frame and draws it, so each frame change becomes one repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RadioPlayerV2
{
    /// <summary>
    /// Shows GifImage and animates its frames with ImageAnimator, over the whole client area when
    /// StretchImage is true, else at the image's own size.
    /// </summary>
    public class AnimatedGifControl : Control
    {
        private Image gifImage;
        private bool stretchImage;

        public AnimatedGifControl()
        {
            // Double-buffered user painting with no separate background erase, so redrawing every
            // frame does not flicker.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        public Image GifImage
        {
            get { return gifImage; }
            set
            {
                if (gifImage != null)
                {
                    // The old image stops calling back here before it is replaced. The control
                    // never disposes an image; its caller keeps it.
                    ImageAnimator.StopAnimate(gifImage, OnFrameChanged);
                }
                gifImage = value;
                if (gifImage != null)
                {
                    ImageAnimator.Animate(gifImage, OnFrameChanged);
                }
                // Also redraws on null, so the last frame disappears.
                Invalidate();
            }
        }

        public bool StretchImage
        {
            get { return stretchImage; }
            set { stretchImage = value; Invalidate(); }
        }

        private void OnFrameChanged(object sender, EventArgs e)
        {
            // ImageAnimator calls back on its own thread.
            if (IsHandleCreated && !IsDisposed)
            {
                // BeginInvoke needs a window handle, which the check above ensures. It posts
                // without blocking the animator's thread.
                BeginInvoke((MethodInvoker)Invalidate);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (gifImage == null)
            {
                return;
            }
            // Without this, the frame first selected would be drawn every time.
            ImageAnimator.UpdateFrames(gifImage);
            if (stretchImage)
            {
                e.Graphics.DrawImage(gifImage, ClientRectangle);
            }
            else
            {
                // At its own size the image covers only its width and height, and the rest of the
                // client area keeps the back colour.
                e.Graphics.DrawImage(gifImage, 0, 0, gifImage.Width, gifImage.Height);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && gifImage != null)
            {
                // Keeps the animator from calling back into a disposed control.
                ImageAnimator.StopAnimate(gifImage, OnFrameChanged);
            }
            base.Dispose(disposing);
        }
    }
}
