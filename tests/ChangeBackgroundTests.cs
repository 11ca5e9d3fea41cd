/*
 * Each test starts from a newly shown Form1, empty stored settings and a fresh pictures folder,
 * and drives the background dialog through Answers. ChangeBackground appends a close of the dialog
 * to the given steps, presses the window's button, and checks that every step found its form. Link
 * tests fetch pictures over a loopback HTTP server started by Serve. What a test applies is
 * checked on the window itself and, after reloading Settings, on the stored copy. Parallel runs
 * are disabled because the tests share Settings, the static Answers.Messages and
 * Application.OpenForms.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using RadioPlayerV2.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RadioPlayerV2.Tests
{
    /// <summary>
    /// The background jobs, driven as a user drives them: Form1's button opens the dialog, and the
    /// file dialog and message boxes are answered by <see cref="Answers"/>.
    /// </summary>
    public class ChangeBackgroundTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own randomly named
        /// folder, which Dispose deletes with its contents.
        /// </summary>
        private readonly string pictures = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly string gif;
        private readonly Form1 form = new Form1();

        public ChangeBackgroundTests()
        {
            gif = Path.Combine(pictures, "anim.gif");
            // The frame-count checks below expect this file to have 3 frames.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "anim.gif"), gif);
            // Mono's file dialog first lists the folder it listed last time, else the working one;
            // it makes thumbnails of the images there and can deadlock when it is closed meanwhile.
            // So it lists one lasting folder with no images in it.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RadioPlayerV2.Tests")).FullName;
            // An empty path makes Form1_Load skip loading. Saving it keeps an earlier test's
            // stored path from coming back when AssertStored reloads the settings.
            Settings.Default.BackgroundImagePath = "";
            Settings.Default.Save();
            // Show raises Load, so the stored background, if any, is applied here.
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(pictures, true);
        }

        /// <summary>Saves a one-colour picture; a GIF has a single frame.</summary>
        private string SaveImage(int width, int height, string extension = ".png")
        {
            // The name comes from the width and extension: SaveImage(40, 30) gives picture40.png,
            // and SaveImage(16, 12, ".gif") gives picture16.gif, the names the link theory asks
            // the server for. A second call with the same width and extension overwrites the file.
            string path = Path.Combine(pictures, $"picture{width}{extension}");
            using (var bitmap = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.Red);
                }
                // Any extension other than ".gif" is saved as PNG data.
                bitmap.Save(path, extension == ".gif" ? ImageFormat.Gif : ImageFormat.Png);
            }
            return path;
        }

        /// <summary>Presses "Сменить фон" and runs the steps in the dialog it opens.</summary>
        private void ChangeBackground(params Func<Form, bool>[] steps)
        {
            // The appended close ends the dialog once the given steps are used, so the click below
            // can return.
            using (var answers = new Answers(steps.Concat(new[] { Answers.Close<ChangeBackground>() }).ToArray()))
            {
                // PerformClick stays inside the dialog's modal loop until it closes. The Answers
                // timer ticks on this thread meanwhile.
                Answers.Find<Button>(form, "Сменить фон").PerformClick();
                // False when a step never found its form, for example after the 20-second limit
                // closed the dialog.
                Assert.True(answers.Done, "a dialog was left unanswered");
            }
        }

        private static void AssertStored(string extension, bool stretched, bool gif)
        {
            // Reload reads the saved values, so the checks see what the dialog persisted rather
            // than only what it set in memory.
            Settings.Default.Reload();
            string path = Settings.Default.BackgroundImagePath;
            // The stored copy lives in the Personal folder and is named Background_ followed by
            // whatever the dialog adds.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Path.GetDirectoryName(path));
            Assert.StartsWith("Background_", Path.GetFileName(path));
            Assert.Equal(extension, Path.GetExtension(path));
            Assert.True(File.Exists(path));
            Assert.Equal(stretched, Settings.Default.BackgroundIsStretched);
            Assert.Equal(gif, Settings.Default.BackgroundIsGif);
        }

        /// <summary>How often the control paints in 600 ms; its GIF changes frame every 100 ms.</summary>
        private static int Paints(Control control)
        {
            int paints = 0;
            // Repaints are counted as Paint events on the control.
            control.Paint += (sender, e) => paints++;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 600)
            {
                // Invalidates posted from the animator's thread are handled only while messages
                // are pumped here. 600 ms at 100 ms per frame allows about 6 repaints, and the
                // animation test asks for at least 3.
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            return paints;
        }

        /// <summary>
        /// Null when no GIF control is present. It throws when there are two, so a replacement that
        /// left the old control behind fails here.
        /// </summary>
        private AnimatedGifControl BackgroundGif => form.Controls.OfType<AnimatedGifControl>().SingleOrDefault();

        [Theory]
        [InlineData(".png")]
        [InlineData(".gif")]
        public void ApplyOfPickedImageSetsTheOwnersBackgroundAndStoresIt(string extension)
        {
            ChangeBackground(
                Answers.Press<ChangeBackground>("Обзор"),
                Answers.OpenFile(SaveImage(40, 30, extension)),
                Answers.Press<ChangeBackground>("Применить"),
                Answers.Message("Yes"),
                Answers.Message("OK"));

            // The picked image keeps its 40×30 size, and the Yes answer to the stretch question
            // gives Stretch.
            Assert.Equal(new Size(40, 30), form.BackgroundImage.Size);
            Assert.Equal(ImageLayout.Stretch, form.BackgroundImageLayout);
            // The last box, answered OK, carries the confirmation.
            Assert.Equal("Изображение успешно создано, перезапустите приложение.", Answers.Messages.Last());
            // A picked single-frame GIF is stored as PNG, like a PNG, with the GIF flag off.
            AssertStored(".png", stretched: true, gif: false);
        }

        [Fact]
        public void CancelOfStretchQuestionChangesNothing()
        {
            ChangeBackground(
                Answers.Press<ChangeBackground>("Обзор"),
                Answers.OpenFile(SaveImage(40, 30)),
                Answers.Press<ChangeBackground>("Применить"),
                Answers.Message("Cancel"));

            // Cancel leaves the window without a background and the stored path empty.
            Assert.Null(form.BackgroundImage);
            Assert.Equal("", Settings.Default.BackgroundImagePath);
        }

        [Fact]
        public void PickedFileOfAnotherTypeIsRefused()
        {
            string text = Path.Combine(pictures, "notes.txt");
            File.WriteAllText(text, "not an image");
            ChangeBackground(
                Answers.Press<ChangeBackground>("Обзор"),
                Answers.OpenFile(text),
                Answers.Message("OK"));

            // Answers clears Messages when it is created, so exactly one box was shown, with this
            // text.
            Assert.Equal(new[] { "Invalid file type. Please select a valid image." }, Answers.Messages);
        }

        [Fact]
        public void PickedAnimatedGifPreviewsAnimatedAndAnimatesOnTheWindow()
        {
            // Captured while the dialog is open, after the file pick, since the dialog is disposed
            // when the click returns.
            AnimatedGifControl preview = null;
            ChangeBackground(
                Answers.Press<ChangeBackground>("Обзор"),
                Answers.OpenFile(gif),
                Answers.Do<ChangeBackground>(dialog => preview = dialog.Controls.OfType<AnimatedGifControl>().Single()),
                Answers.Press<ChangeBackground>("Применить"),
                Answers.Message("No"),
                Answers.Message("OK"));

            // The preview keeps all frames and fills its area.
            Assert.Equal(3, preview.GifImage.GetFrameCount(FrameDimension.Time));
            Assert.True(preview.StretchImage);
            Assert.Null(form.BackgroundImage);
            Assert.Equal(3, BackgroundGif.GifImage.GetFrameCount(FrameDimension.Time));
            // The No answer leaves the window's GIF unstretched.
            Assert.False(BackgroundGif.StretchImage);
            Assert.True(Paints(BackgroundGif) >= 3, "the window's GIF does not animate");
            AssertStored(".gif", stretched: false, gif: true);
            // The stored GIF still has 3 frames. The using releases the file that Image.FromFile
            // keeps open.
            using (var saved = Image.FromFile(Settings.Default.BackgroundImagePath))
            {
                Assert.Equal(3, saved.GetFrameCount(FrameDimension.Time));
            }
        }

        /// <summary>Serves the pictures folder over HTTP on a free loopback port.</summary>
        private HttpListener Serve()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 lets the system pick a free port. The probe is then stopped so the
            // HttpListener can bind that port.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Stopping the listener when the server is disposed makes the wait throw, and
                    // the loop ends.
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    // The last URL segment names a file in the pictures folder: /picture16.png
                    // maps to pictures/picture16.png.
                    string path = Path.Combine(pictures, context.Request.Url.Segments.Last());
                    string extension = Path.GetExtension(path);
                    // The content type follows the extension: .html gives text/html, .png gives
                    // image/png, also for a missing file.
                    context.Response.ContentType = extension == ".html" ? "text/html" : "image/" + extension.TrimStart('.');
                    // A missing file gets 404 and an empty body.
                    context.Response.StatusCode = File.Exists(path) ? 200 : 404;
                    byte[] body = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        private static Func<Form, bool> TypeLink(HttpListener server, string name) =>
            Answers.Do<ChangeBackground>(dialog => dialog.Controls.OfType<TextBox>().Single().Text = server.Prefixes.Single() + name);

        [Theory]
        [InlineData("picture16.png", ".png", false)]
        [InlineData("picture16.gif", ".gif", true)]
        [InlineData("anim.gif", ".gif", true)]
        public void ApplyOfImageLinkSetsTheOwnersBackgroundAndStoresIt(string name, string extension, bool gif)
        {
            // Creates picture16.png or picture16.gif. The anim.gif case uses the copy made in the
            // constructor.
            SaveImage(16, 12, extension);
            using (var server = Serve())
            {
                ChangeBackground(
                    TypeLink(server, name),
                    Answers.Press<ChangeBackground>("Применить"),
                    Answers.Message("No"),
                    Answers.Message("OK"));
            }

            // A GIF link keeps its first frame only.
            Assert.Null(BackgroundGif);
            Assert.Equal(new Size(16, 12), form.BackgroundImage.Size);
            // The No answer gives Tile.
            Assert.Equal(ImageLayout.Tile, form.BackgroundImageLayout);
            // Linked GIFs keep their .gif extension and set the GIF flag.
            AssertStored(extension, stretched: false, gif: gif);
        }

        [Fact]
        public void PickedImageIsShownAfterALinkWasApplied()
        {
            SaveImage(16, 12);
            using (var server = Serve())
            {
                ChangeBackground(
                    TypeLink(server, "picture16.png"),
                    Answers.Press<ChangeBackground>("Применить"),
                    Answers.Message("Yes"),
                    Answers.Message("OK"),
                    Answers.Press<ChangeBackground>("Обзор"),
                    Answers.OpenFile(SaveImage(40, 30)),
                    Answers.Press<ChangeBackground>("Применить"),
                    Answers.Message("Yes"),
                    Answers.Message("OK"));
            }

            // The picked 40×30 picture replaces the 16×12 one applied from the link.
            Assert.Equal(new Size(40, 30), form.BackgroundImage.Size);
        }

        [Fact]
        public void LinkToPageOrMissingFileIsReportedAndChangesNothing()
        {
            File.WriteAllText(Path.Combine(pictures, "page.html"), "<html></html>");
            using (var server = Serve())
            {
                ChangeBackground(
                    TypeLink(server, "page.html"),
                    Answers.Press<ChangeBackground>("Применить"),
                    Answers.Message("OK"),
                    TypeLink(server, "missing.png"),
                    Answers.Press<ChangeBackground>("Применить"),
                    Answers.Message("OK"));
            }

            // The page is refused for its content type, and the missing file for its 404 status,
            // named NotFound.
            Assert.Equal(new[] { "URL не ссылается на изображение. Тип контента: text/html", "Не удалось загрузить страницу. Код ответа: NotFound" }, Answers.Messages);
            Assert.Null(form.BackgroundImage);
            Assert.Equal("", Settings.Default.BackgroundImagePath);
        }

        /// <summary>The bottom-right pixel of what the control draws.</summary>
        private static Color FarCorner(Control control)
        {
            using (var bitmap = new Bitmap(control.Width, control.Height))
            {
                // DrawToBitmap renders what the control paints, and the pixel is read from that
                // rendering.
                control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
                return bitmap.GetPixel(control.Width - 1, control.Height - 1);
            }
        }

        [Fact]
        public void LaterBackgroundReplacesEarlierOne()
        {
            using (var animated = Image.FromFile(gif))
            using (var png = Image.FromFile(SaveImage(40, 30)))
            {
                // Stretched and docked to fill, the GIF covers the whole client area, so its far
                // corner is not the back colour.
                form.SetBackgroundImage(animated, true);
                Assert.Equal(form.ClientSize, BackgroundGif.Size);
                Assert.NotEqual(form.BackColor.ToArgb(), FarCorner(BackgroundGif).ToArgb());
                // Index 0 is the front of the z-order, so the button sits above the GIF.
                Assert.Equal(0, form.Controls.GetChildIndex(Answers.Find<Button>(form, "Сменить фон")));

                // A single-frame image replaces the GIF control.
                form.SetBackgroundImage(png, false);
                Assert.Null(BackgroundGif);
                // A non-animated image is assigned as it is, not cloned.
                Assert.Same(png, form.BackgroundImage);
                Assert.Equal(ImageLayout.Tile, form.BackgroundImageLayout);

                form.SetBackgroundImage(animated, false);
                Assert.Null(form.BackgroundImage);
                // Unstretched, the GIF is drawn at its own size, so the far corner, outside the
                // image, shows the back colour.
                Assert.Equal(form.BackColor.ToArgb(), FarCorner(BackgroundGif).ToArgb());
            }
        }

        [Fact]
        public void StoredBackgroundIsShownAtNextStart()
        {
            // Left unsaved: Form1_Load reads these in-memory values when the new window is shown.
            Settings.Default.BackgroundImagePath = SaveImage(40, 30);
            Settings.Default.BackgroundIsStretched = true;
            using (var next = new Form1())
            {
                next.Show();
                Assert.Equal(new Size(40, 30), next.BackgroundImage.Size);
                Assert.Equal(ImageLayout.Stretch, next.BackgroundImageLayout);
            }
        }

        [Fact]
        public void ScaleImageFitsWithinBoundsKeepingAspect()
        {
            using (var source = new Bitmap(800, 600))
            using (var dialog = new ChangeBackground())
            using (var scaled = dialog.ScaleImage(source, 200, 200))
            {
                // 800×600 into a 200×200 box: width limits the scale to 200/800 = 0.25, giving
                // 200×150. The source keeps its size, so a new image is returned.
                Assert.Equal(new Size(200, 150), scaled.Size);
                Assert.Equal(new Size(800, 600), source.Size);
            }
        }
    }
}
