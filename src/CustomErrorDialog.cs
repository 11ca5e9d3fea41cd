/*
 * An error window that shows a passed message over a vertical gradient background and offers two
 * choices. Ignore closes the window. Report opens a small modal form whose three buttons each
 * launch an external contact link through the system's default handler. Because each button's
 * DialogResult is OK, that form closes once the launch returns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RadioPlayerV2
{
    public class CustomErrorDialog : Form
    {
        private Label lblErrorMessage;
        private Button btnReportToDeveloper;
        private Button btnIgnore;

        /// <summary>
        /// InitializeComponent must run first because it creates the label. The label auto-sizes,
        /// so long messages grow it rather than being cut off.
        /// </summary>
        public CustomErrorDialog(string errorMessage)
        {
            InitializeComponent();
            lblErrorMessage.Text = errorMessage;
        }

        private void InitializeComponent()
        {
            this.lblErrorMessage = new System.Windows.Forms.Label();
            this.btnReportToDeveloper = new System.Windows.Forms.Button();
            this.btnIgnore = new System.Windows.Forms.Button();
            // 
            // lblErrorMessage
            // 
            this.lblErrorMessage.AutoSize = true;
            this.lblErrorMessage.Location = new System.Drawing.Point(12, 9);
            this.lblErrorMessage.Name = "lblErrorMessage";
            this.lblErrorMessage.Size = new System.Drawing.Size(35, 13);
            this.lblErrorMessage.TabIndex = 0;
            // 
            // btnReportToDeveloper
            // 
            this.btnReportToDeveloper.Location = new System.Drawing.Point(205, 55);
            this.btnReportToDeveloper.Name = "btnReportToDeveloper";
            this.btnReportToDeveloper.Size = new System.Drawing.Size(150, 23);
            this.btnReportToDeveloper.TabIndex = 1;
            this.btnReportToDeveloper.Text = "Сообщить разработчику";
            this.btnReportToDeveloper.UseVisualStyleBackColor = true;
            this.btnReportToDeveloper.Click += new System.EventHandler(this.btnReportToDeveloper_Click);
            // 
            // btnIgnore
            // 
            this.btnIgnore.Location = new System.Drawing.Point(25, 55);
            this.btnIgnore.Name = "btnIgnore";
            this.btnIgnore.Size = new System.Drawing.Size(110, 23);
            this.btnIgnore.TabIndex = 2;
            this.btnIgnore.Text = "Проигнорировать";
            this.btnIgnore.UseVisualStyleBackColor = true;
            this.btnIgnore.Click += new System.EventHandler(this.btnIgnore_Click);
            // 
            // CustomErrorDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(370, 100);
            this.Controls.Add(this.btnIgnore);
            this.Controls.Add(this.btnReportToDeveloper);
            this.Controls.Add(this.lblErrorMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CustomErrorDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Ошибка";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.CustomErrorDialog_Paint);

        }


        /// <summary>
        /// The contact form is built anew on each click and disposed after its modal loop ends.
        /// Closing it with the title bar button launches nothing.
        /// </summary>
        private void btnReportToDeveloper_Click(object sender, EventArgs e)
        {
            // Создаем новую форму для выбора способа связи с разработчиком
            Form communicationForm = new Form
            {
                Text = "Выберите способ связи",
                StartPosition = FormStartPosition.CenterScreen,
                Size = new Size(280, 150),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            // Кнопка "VK"
            Button vkButton = new Button
            {
                Text = "Сообщить разработчику в ВК",
                Location = new Point(40, 10),
                Size = new Size(200, 23),
                DialogResult = DialogResult.OK,
            };
            // The launch runs in the Click handler, before the OK result closes the form.
            vkButton.Click += (s, args) => System.Diagnostics.Process.Start("https://vk.com/example_developer");
            communicationForm.Controls.Add(vkButton);

            // Кнопка "Telegram"
            Button telegramButton = new Button
            {
                Text = "Сообщить разработчику в Telegram",
                Location = new Point(40, 40),
                Size = new Size(200, 23),
                DialogResult = DialogResult.OK
            };
            telegramButton.Click += (s, args) => System.Diagnostics.Process.Start("https://t.me/example_developer");
            communicationForm.Controls.Add(telegramButton);

            // Кнопка "Email"
            Button emailButton = new Button
            {
                Text = "Сообщить разработчику по почте",
                Location = new Point(40, 70),
                Size = new Size(200, 23),
                DialogResult = DialogResult.OK
            };
            emailButton.Click += (s, args) => System.Diagnostics.Process.Start("mailto:developer@mail.example");
            communicationForm.Controls.Add(emailButton);

            // Отображаем форму как модальное окно
            communicationForm.ShowDialog();
            // ShowDialog does not dispose the form on close, so it is released here.
            communicationForm.Dispose();
        }

        /// <summary>
        /// Closes only this dialog and sets no result value.
        /// </summary>
        private void btnIgnore_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs on every repaint and fills the whole client area, from the light blue at the top to
        /// yellow at the bottom. The child controls draw over it.
        /// </summary>
        private void CustomErrorDialog_Paint(object sender, PaintEventArgs e)
        {
            // Задаем цвета градиента: от голубого к жёлтому
            Graphics g = e.Graphics;
            System.Drawing.Color startColor = System.Drawing.Color.FromArgb(0, 191, 255);
            System.Drawing.Color endColor = System.Drawing.Color.Yellow;

            // Определяем прямоугольник для заливки
            Rectangle rect = new Rectangle(0, 0, this.ClientSize.Width, this.ClientSize.Height);

            // Создаем кисть с вертикальным градиентом
            using (LinearGradientBrush brush = new LinearGradientBrush(rect, startColor, endColor, LinearGradientMode.Vertical))
            {
                // Заливаем прямоугольник цветом кисти
                g.FillRectangle(brush, rect);
            }
        }
    }
}
