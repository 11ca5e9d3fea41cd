using System;
using System.Drawing;
using System.Windows.Forms;
using RadioPlayerV2.Properties;

namespace RadioPlayerV2
{
    /// <summary>
    /// Main window. "Сменить фон" opens ChangeBackground, which hands the chosen background back
    /// through SetBackgroundImage.
    /// </summary>
    public class Form1 : Form
    {
        private Button changeBackgroundButton;
        private AnimatedGifControl backgroundGif;

        public Form1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "RadioPlayerV2";
            this.ClientSize = new System.Drawing.Size(640, 400);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

            changeBackgroundButton = new System.Windows.Forms.Button { Name = "changeBackgroundButton", Location = new System.Drawing.Point(10, 10), Size = new System.Drawing.Size(120, 23), Text = "Сменить фон" };
            changeBackgroundButton.Click += (sender, e) =>
            {
                using (var dialog = new ChangeBackground())
                {
                    dialog.ShowDialog(this);
                }
            };

            this.Controls.Add(changeBackgroundButton);
            this.Load += Form1_Load;
        }

        /// <summary>
        /// Shows the background that ChangeBackground stored; a GIF's own frames make it animate.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(Settings.Default.BackgroundImagePath))
            {
                SetBackgroundImage(Image.FromFile(Settings.Default.BackgroundImagePath), Settings.Default.BackgroundIsStretched);
            }
        }

        /// <summary>
        /// An image with more than one frame animates in an AnimatedGifControl that fills the window
        /// behind the other controls; any other image becomes BackgroundImage. Replaces an earlier
        /// background.
        /// </summary>
        public void SetBackgroundImage(Image image, bool stretch)
        {
            if (backgroundGif != null)
            {
                Controls.Remove(backgroundGif);
                backgroundGif.Dispose();
                backgroundGif.GifImage.Dispose();
                backgroundGif = null;
            }

            if (ImageAnimator.CanAnimate(image))
            {
                BackgroundImage = null;
                // A copy of its own: Mono's ImageAnimator animates an image for its first control
                // only, and the dialog's preview may hold this one.
                backgroundGif = new AnimatedGifControl { Dock = DockStyle.Fill, GifImage = (Image)image.Clone(), StretchImage = stretch };
                // Added last, so it lies behind the other controls.
                Controls.Add(backgroundGif);
            }
            else
            {
                BackgroundImage = image;
                BackgroundImageLayout = stretch ? ImageLayout.Stretch : ImageLayout.Tile;
            }
        }
    }
}
