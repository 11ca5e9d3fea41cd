using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace RadioPlayerV2.Tests
{
    /// <summary>
    /// Answers the modal forms that the code under test opens. A WinForms timer on the test's thread
    /// hands the topmost open form to the next step until one takes it; a step acts through
    /// BeginInvoke, so a dialog it opens runs in the message loop and not inside the tick. After 20
    /// seconds each tick closes the topmost form, so no test hangs.
    /// </summary>
    internal sealed class Answers : IDisposable
    {
        private readonly Queue<Func<Form, bool>> steps;
        private readonly Timer timer = new Timer { Interval = 50 };
        private readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>The texts of the message boxes answered, in order.</summary>
        public static readonly List<string> Messages = new List<string>();

        public Answers(params Func<Form, bool>[] steps)
        {
            this.steps = new Queue<Func<Form, bool>>(steps);
            Messages.Clear();
            timer.Tick += (sender, e) => Tick();
            timer.Start();
        }

        public bool Done => steps.Count == 0;

        private void Tick()
        {
            var forms = Application.OpenForms.Cast<Form>().ToList();
            if (clock.Elapsed > TimeSpan.FromSeconds(20) && forms.Count > 0)
            {
                forms.Last().Close();
            }
            else if (steps.Count > 0 && forms.Count > 0 && steps.Peek()(forms.Last()))
            {
                steps.Dequeue();
            }
        }

        public static Func<Form, bool> Do<T>(Action<T> action) where T : Form =>
            form => form is T typed && Later(form, () => action(typed));

        public static Func<Form, bool> Press<T>(string text) where T : Form =>
            form => form is T && Find<Button>(form, text) is Button button && Later(form, button.PerformClick);

        public static Func<Form, bool> Close<T>() where T : Form => Do<T>(form => form.Close());

        /// <summary>Notes the text of a message box and presses its button.</summary>
        public static Func<Form, bool> Message(string button) =>
            form => form.GetType().Name == "MessageBoxForm" && Find<Button>(form, button) is Button pressed
                && Later(form, () =>
                {
                    // Mono's message box draws its text; it keeps it in this field.
                    Messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
                    pressed.PerformClick();
                });

        /// <summary>Types a path into the open file dialog and presses Open.</summary>
        public static Func<Form, bool> OpenFile(string path) =>
            form => form.Text == "Open" && Find<Button>(form, "Open") is Button open && Later(form, () =>
            {
                All(form).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                open.PerformClick();
            });

        public static T Find<T>(Control parent, string text) where T : Control =>
            All(parent).OfType<T>().FirstOrDefault(control => control.Text == text || control.Name == text);

        public static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(All(control)));

        private static bool Later(Control control, Action action)
        {
            control.BeginInvoke(action);
            return true;
        }

        public void Dispose() => timer.Dispose();
    }
}
