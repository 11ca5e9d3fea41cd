/*
 * A dialog that lets the user choose a background image for its owner form, either from a local
 * file (Browse) or from a web address typed in the text box (Apply). The chosen image is
 * previewed, the user decides whether to stretch it, and it is then passed to the owner through
 * SetBackgroundImage. SaveSelectedImage writes a copy to the user's Personal folder and stores its
 * path and flags in application settings. A browsed image in _currentImage takes priority over the
 * address text when Apply is pressed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using RadioPlayerV2.Properties;

namespace RadioPlayerV2
{
    public class ChangeBackground : Form
    {
        private TextBox urlTextBox;
        private Button applyButton;
        private Button browseButton;
        private PictureBox previewPictureBox;
        private OpenFileDialog openFileDialog;
        /// <summary>
        /// Image picked through Browse. It is disposed on the next Browse unless the owner form is
        /// currently displaying it.
        /// </summary>
        private Image _currentImage;
        private bool isStretched;
        private bool isGif;
        /// <summary>
        /// Set only by the address path of Apply. For a GIF it holds a copy of the first frame
        /// only.
        /// </summary>
        public Image OriginalImage { get; private set; }

        public ChangeBackground()
        {
            InitializeComponent();
        }

        private void Log(string message)
        {
            Console.WriteLine($"[{DateTime.Now}] {message}");
        }

        /// <summary>
        /// On a save failure it reports the error and returns, so the settings keep their previous
        /// values. A file name built from ticks gives a new file on every call, for example
        /// Background_638000000000000000.png.
        /// </summary>
        private void SaveSelectedImage(Image image, bool isStretched, bool isGif)
        {
            string finalImagePath = string.Empty; // Объявляем переменную заранее

            try
            {
                string extension = isGif ? ".gif" : ".png";
                string uniqueFileName = $"Background_{DateTime.Now.Ticks}{extension}";
                finalImagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), uniqueFileName);

                if (isGif)
                {
                    image.Save(finalImagePath, ImageFormat.Gif);
                }
                else
                {
                    image.Save(finalImagePath, ImageFormat.Png);
                }

                string directory = Path.GetDirectoryName(finalImagePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving image: " + ex.Message);
                return;
            }

            try
            {
                // Сохраняем пути и свойства изображения в настройки
                Settings.Default.BackgroundImagePath = finalImagePath;
                Settings.Default.BackgroundIsStretched = isStretched;
                Settings.Default.BackgroundIsGif = isGif;

                Settings.Default.Save();

                MessageBox.Show("Изображение успешно создано, перезапустите приложение.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка сохранения настроек: " + ex.Message);
            }
            // Writes the path a second time, independently of whether the block above succeeded.
            try
            {
                Settings.Default.BackgroundImagePath = finalImagePath;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the dialog is cancelled, the extension is rejected or loading fails.
        /// An animated GIF comes back as the object from Image.FromFile so its frames are kept.
        /// Anything else is copied into a Bitmap so the stream can be closed.
        /// </summary>
        private Image LoadImageFromFile()
        {
            openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = @"Image Files (*.jpg;*.jpeg;*.png;*.gif)|*.jpg;*.jpeg;*.png;*.gif";

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                // Lower-casing lets "photo.JPG" pass the check as ".jpg".
                string fileExtension = Path.GetExtension(openFileDialog.FileName).ToLower();
                string[] validExtensions = { ".jpg", ".jpeg", ".png", ".gif" };

                if (!validExtensions.Contains(fileExtension))
                {
                    Log("Invalid file type. Please select a valid image.");
                    MessageBox.Show("Invalid file type. Please select a valid image.");
                    return null;
                }

                try
                {
                    if (fileExtension == ".gif")
                    {
                        Image gifImage = Image.FromFile(openFileDialog.FileName);
                        // Mono's GDI+ fails on a time frame count of a GIF that has no animation.
                        int frameCount = ImageAnimator.CanAnimate(gifImage) ? gifImage.GetFrameCount(FrameDimension.Time) : 1;

                        if (frameCount > 1)
                        {
                            Log($"Animated GIF loaded successfully from {openFileDialog.FileName} with {frameCount} frames");
                            return gifImage; // Возвращаем анимированный GIF без клонирования
                        }
                        // A single-frame GIF is released here and reloaded below through the
                        // static path.
                        gifImage.Dispose();
                    }

                    // Для статических изображений — копируем
                    using (FileStream fileStream = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read))
                    {
                        using (Image tempImage = Image.FromStream(fileStream, true, true))
                        {
                            Log("Image loaded successfully from " + openFileDialog.FileName);
                            // The copy outlives the using blocks. Returning tempImage itself would
                            // leave an image tied to a closed stream.
                            return new Bitmap(tempImage);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Error loading image from the selected file. Error details: " + ex.Message);
                    MessageBox.Show("Error loading image from the selected file. Error details: " + ex.Message);
                    return null;
                }
            }
            else
            {
                Log("File dialog was canceled.");
            }

            return null;
        }

        /// <summary>
        /// Apply uses _currentImage if present, otherwise downloads the address and requires a
        /// content type starting with "image/". Answering Cancel to the stretch question stops
        /// before anything is applied or saved. A file-loaded static image is a Bitmap copy, so its
        /// RawFormat is not GIF and it is saved as PNG. Browse removes earlier AnimatedGifControl
        /// previews and uses a frame count above one to choose the animated preview over the
        /// picture box.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Сменить фон";
            this.ClientSize = new System.Drawing.Size(300, 200);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

            urlTextBox = new System.Windows.Forms.TextBox { Location = new System.Drawing.Point(10, 10), Size = new System.Drawing.Size(200, 20) };
            applyButton = new System.Windows.Forms.Button { Location = new System.Drawing.Point(10, 40), Text = "Применить" };
            browseButton = new System.Windows.Forms.Button { Location = new System.Drawing.Point(10, 70), Text = "Обзор" };
            previewPictureBox = new System.Windows.Forms.PictureBox
            {
                Location = new System.Drawing.Point(220, 10),
                Size = new System.Drawing.Size(60, 60),
                BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D,
                SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage
            };

            this.Controls.Add(urlTextBox);
            this.Controls.Add(applyButton);
            this.Controls.Add(browseButton);
            this.Controls.Add(previewPictureBox);

            applyButton.Click += async (sender, e) =>
            {
                try
                {
                    if (_currentImage != null)
                    {
                        var resultStretch = MessageBox.Show("Растянуть изображение на всю форму?", "Выбор", MessageBoxButtons.YesNoCancel);

                        if (resultStretch == DialogResult.Cancel)
                            return;

                        isStretched = resultStretch == DialogResult.Yes;
                        SetBackgroundImage(_currentImage, isStretched);

                        isGif = _currentImage.RawFormat.Equals(ImageFormat.Gif);

                        SaveSelectedImage(_currentImage, isStretched, isGif);
                    }
                    // Если это URL
                    else if (!string.IsNullOrWhiteSpace(urlTextBox.Text))
                    {
                        using (HttpClient client = new HttpClient())
                        {
                            HttpResponseMessage response = await client.GetAsync(urlTextBox.Text);
                            if (response.IsSuccessStatusCode)
                            {
                                string mediaType = response.Content.Headers.ContentType.MediaType.ToLower();
                                if (!mediaType.StartsWith("image/"))
                                {
                                    MessageBox.Show($"URL не ссылается на изображение. Тип контента: {mediaType}");
                                    return;
                                }

                                using (var stream = await response.Content.ReadAsStreamAsync())
                                using (Image tempImage = Image.FromStream(stream))
                                {
                                    if (tempImage == null)
                                    {
                                        Log("TempImage is null after loading from stream.");
                                        return;
                                    }

                                    Bitmap bmpToUse = new Bitmap(tempImage);
                                    Log("Image loaded successfully from " + urlTextBox.Text);

                                    if (tempImage.RawFormat.Equals(ImageFormat.Gif))
                                    {
                                        // Загружаем первый кадр анимации
                                        // Mono's GDI+ has no time dimension in a GIF without animation.
                                        int frameCount = ImageAnimator.CanAnimate(tempImage) ? tempImage.GetFrameCount(FrameDimension.Time) : 1;
                                        Image[] frames = new Image[frameCount];
                                        for (int i = 0; i < frameCount; i++)
                                        {
                                            if (frameCount > 1)
                                                tempImage.SelectActiveFrame(FrameDimension.Time, i);
                                            frames[i] = new Bitmap(tempImage); // Создаем копию каждого кадра
                                        }

                                        OriginalImage = frames[0]; // Устанавливаем первый кадр как оригинал
                                        bmpToUse.Dispose();
                                        for (int i = 1; i < frameCount; i++)
                                        {
                                            frames[i].Dispose();
                                        }
                                        previewPictureBox.Image = frames[0]; // Показываем первый кадр в предпросмотре

                                        isGif = true;
                                    }
                                    else
                                    {
                                        OriginalImage = bmpToUse;
                                        previewPictureBox.Image = bmpToUse;
                                        isGif = false;
                                    }

                                    var resultStretch = MessageBox.Show("Растянуть изображение на всю форму?", "Выбор", MessageBoxButtons.YesNoCancel);

                                    if (resultStretch == DialogResult.Cancel)
                                        return;

                                    isStretched = resultStretch == DialogResult.Yes;
                                    SetBackgroundImage(OriginalImage, isStretched);
                                    SaveSelectedImage(OriginalImage, isStretched, isGif);
                                }
                            }
                            else
                            {
                                MessageBox.Show("Не удалось загрузить страницу. Код ответа: " + response.StatusCode.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log($"Ошибка при применении изображения: {ex.Message}");
                    MessageBox.Show($"Ошибка: {ex.Message}");
                }
            };
            // Обработка выбранного файла
            browseButton.Click += (sender, e) =>
            {
                Image loadedImage = LoadImageFromFile();
                if (loadedImage != null)
                {
                    // An earlier GIF preview goes, and so does the earlier image unless the owner shows it.
                    foreach (AnimatedGifControl oldPreview in this.Controls.OfType<AnimatedGifControl>().ToList())
                    {
                        this.Controls.Remove(oldPreview);
                        oldPreview.Dispose();
                    }
                    if (_currentImage != null && _currentImage != Owner?.BackgroundImage)
                    {
                        // Mono still paints the picture box after it is removed for a GIF preview.
                        previewPictureBox.Image = null;
                        _currentImage.Dispose();
                    }

                    // Проверяем, является ли изображение анимированным GIF
                    // Mono's GDI+ fails on a time frame count of a bitmap that has no time dimension.
                    int frameCount = ImageAnimator.CanAnimate(loadedImage) ? loadedImage.GetFrameCount(FrameDimension.Time) : 1;

                    if (frameCount > 1)
                    {
                        // Добавляем AnimatedGifControl для предпросмотра
                        AnimatedGifControl previewPicture = new AnimatedGifControl
                        {
                            Location = previewPictureBox.Location,
                            Size = previewPictureBox.Size,
                            GifImage = loadedImage,
                            StretchImage = true
                        };
                        this.Controls.Add(previewPicture);
                        this.Controls.Remove(previewPictureBox);

                        // Сохраняем ссылку на GIF
                        _currentImage = loadedImage;
                        isGif = loadedImage.RawFormat.Equals(ImageFormat.Gif);
                    }
                    else
                    {
                        previewPictureBox.Image = loadedImage;
                        this.Controls.Add(previewPictureBox);
                        _currentImage = loadedImage;
                    }
                }
            };
        }

        /// <summary>
        /// True only if the file opens and decodes as an image. Any exception is logged and yields
        /// false.
        /// </summary>
        private bool IsValidImage(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    using (Image.FromStream(stream)) { return true; }
                }
            }
            catch (Exception ex)
            {
                Log("Невалидное изображение. Ошибка: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Does nothing unless Owner is a Form1. Exceptions are logged, not rethrown.
        /// </summary>
        public void SetBackgroundImage(Image image, bool stretch = false)
        {
            try
            {
                var form1 = Owner as Form1;
                if (form1 != null)
                {
                    form1.SetBackgroundImage(image, stretch);
                }

            }
            catch (Exception ex)
            {
                Log("Ошибка при установке фонового изображения: " + ex.Message);
            }
        }
        /// <summary>
        /// Fits the image inside the box while keeping its aspect ratio. For example, 800x600 into
        /// 200x200 gives ratioX 0.25 and ratioY 0.333. The smaller value, 0.25, produces 200x150.
        /// The caller owns the returned Bitmap.
        /// </summary>
        public Image ScaleImage(Image source, int maxWidth, int maxHeight)
        {
            Log("Масштабирование изображения.");
            var ratioX = (double)maxWidth / source.Width;
            var ratioY = (double)maxHeight / source.Height;
            var ratio = Math.Min(ratioX, ratioY);

            var newWidth = (int)(source.Width * ratio);
            var newHeight = (int)(source.Height * ratio);

            var newImage = new Bitmap(newWidth, newHeight);
            using (var g = Graphics.FromImage(newImage))
            {
                g.DrawImage(source, 0, 0, newWidth, newHeight);
            }
            return newImage;
        }
    }
}
