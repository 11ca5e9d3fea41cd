/*
 * The dialog is checked directly, and then through Program.Main with a stored background that
 * cannot be loaded. In both cases Answers reads and presses its controls.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RadioPlayerV2.Properties;
using Xunit;

namespace RadioPlayerV2.Tests
{
    public class CustomErrorDialogTests
    {
        [Fact]
        public void DialogShowsMessageOffersTheChooserAndIgnoreCloses()
        {
            string message = null;
            string[] channels = null;
            using (var dialog = new CustomErrorDialog("Что-то сломалось"))
            using (var answers = new Answers(
                Answers.Do<CustomErrorDialog>(form => message = Answers.Find<Label>(form, "lblErrorMessage").Text),
                Answers.Press<CustomErrorDialog>("btnReportToDeveloper"),
                Answers.Do<Form>(chooser =>
                {
                    // The report button opens a chooser. Do<Form> takes whatever form is then
                    // topmost and records its button texts in order.
                    channels = chooser.Controls.OfType<Button>().Select(button => button.Text).ToArray();
                    chooser.Close();
                }),
                Answers.Press<CustomErrorDialog>("btnIgnore")))
            {
                // The steps run inside this modal loop. Ignore closes the dialog, so ShowDialog
                // returns.
                dialog.ShowDialog();
                Assert.True(answers.Done);
            }

            Assert.Equal("Что-то сломалось", message);
            Assert.Equal(new[] { "Сообщить разработчику в ВК", "Сообщить разработчику в Telegram", "Сообщить разработчику по почте" }, channels);
        }

        [Fact]
        public void ErrorOnTheUiThreadShowsTheDialogAndTheProgramGoesOn()
        {
            string stored = Path.GetTempFileName();
            // Loading this file as the stored background fails in Form1_Load, on the UI thread.
            File.WriteAllText(stored, "not an image");
            Settings.Default.BackgroundImagePath = stored;
            string message = null;
            bool windowShown = false;
            using (var answers = new Answers(
                Answers.Do<CustomErrorDialog>(form => message = Answers.Find<Label>(form, "lblErrorMessage").Text),
                Answers.Press<CustomErrorDialog>("btnIgnore"),
                Answers.Do<Form1>(form =>
                {
                    windowShown = form.Visible;
                    form.Close();
                })))
            {
                // Program is internal and Main is private, so it is called by reflection. It
                // returns when the last step closes Form1.
                typeof(Form1).Assembly.GetType("RadioPlayerV2.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                Assert.True(answers.Done);
            }
            // Cleared so later tests do not load the file.
            Settings.Default.BackgroundImagePath = "";
            File.Delete(stored);

            Assert.Contains("GDI+", message);
            // The window was still shown after the error, so the program went on.
            Assert.True(windowShown);
        }
    }
}
