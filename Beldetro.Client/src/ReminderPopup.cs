/*
 * Builds a borderless, always-on-top reminder window in the bottom-right corner of the screen
 * under the cursor. It shows one task's detail, or a list of options when several titles are
 * given. The chosen index lives in a local variable that the option handlers update, and it is
 * passed to the open callback when the main button is pressed. The window closes once that task
 * completes, and stays open with a retry notice if it throws.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Beldetro.Client
{
    internal sealed class ReminderPopup : Form
    {
        /// <summary>
        /// Lets the pop-up appear without taking focus from the window the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x08000080; return p; } }

        internal ReminderPopup(string title, string detail, Func<int, System.Threading.Tasks.Task> open, string[] titles)
        {
            Text = "云舟工作台 · 待处理"; Font = new Font("Microsoft YaHei UI", 9F); BackColor = Color.White; AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.None; TopMost = true; ShowInTaskbar = false;
            // More than one title switches to the list layout and a taller window; selected starts
            // at 0 to match the first option being checked, and stays 0 when there is a single
            // task.
            StartPosition = FormStartPosition.Manual; bool many = titles != null && titles.Length > 1; int selected = 0; ClientSize = new Size(420, many ? 326 : 224);
            var bounds = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Width and Height are read after ClientSize is set, so the window sits 18 pixels in
            // from the right and bottom of the working area.
            Location = new Point(bounds.Right - Width - 18, bounds.Bottom - Height - 18);
            Paint += DrawBorder;
            var caption = new Label { Text = "云舟 · 待办提醒", ForeColor = Color.FromArgb(43,103,222), Location = new Point(24, 20), Size = new Size(372, 22) };
            Controls.Add(caption);
            Controls.Add(new Label { Text = title, Font = new Font(Font.FontFamily, 13F, FontStyle.Bold), AutoEllipsis = true, Location = new Point(24, 53), Size = new Size(372, 34) });
            if (many)
            {
                // Options are placed 44 pixels apart in a 145-pixel scrolling panel, so three fit
                // and a fourth makes the list scroll.
                var panel = new Panel { Location = new Point(24, 98), Size = new Size(372, 145), AutoScroll = true }; Controls.Add(panel);
                for (int index = 0; index < titles.Length; index++)
                {
                    // Copies the loop variable so each handler records its own index rather than
                    // the value the loop ends on.
                    int selectedIndex = index;
                    var option = new RadioButton
                    {
                        Text = titles[index], Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat, AutoEllipsis = true,
                        TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), Location = new Point(0, index * 44),
                        Size = new Size(350, 38), Checked = index == 0
                    };
                    option.FlatAppearance.BorderColor = Color.FromArgb(222, 230, 240);
                    option.CheckedChanged += delegate { if (option.Checked) selected = selectedIndex; };
                    panel.Controls.Add(option);
                }
            }
            else Controls.Add(new Label { Text = detail, ForeColor = Color.FromArgb(89,107,130), AutoEllipsis = true, Location = new Point(24, 100), Size = new Size(372, 51) });
            // The buttons sit 58 pixels above the bottom edge, so they follow whichever window
            // height was chosen.
            int buttonTop = ClientSize.Height - 58;
            var button = new Button { Text = "去处理", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(43,103,222), ForeColor = Color.White, Location = new Point(282, buttonTop), Size = new Size(114, 36) };
            button.FlatAppearance.BorderSize = 0; Controls.Add(button);
            button.Click += async delegate
            {
                // Disabling the button before the await keeps repeated clicks from starting the
                // callback twice while it runs.
                button.Enabled = false;
                try { await open(selected); Close(); }
                catch { button.Enabled = true; caption.Text = "暂时连接不上，点击“去处理”重试"; caption.ForeColor = Color.FromArgb(173,100,18); }
            };
            var later = new Button { Text = "稍后处理", FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(97,112,131), Location = new Point(182, buttonTop), Size = new Size(88, 36) };
            later.FlatAppearance.BorderSize = 0; later.Click += delegate { Close(); }; Controls.Add(later);
        }

        private void DrawBorder(object sender, PaintEventArgs e)
        {
            using (var pen = new Pen(Color.FromArgb(218, 226, 238)))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
