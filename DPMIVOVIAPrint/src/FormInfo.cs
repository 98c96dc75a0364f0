using System;
using System.Drawing;
using System.Windows.Forms;

namespace DP_MIVOVIAPrint
{
    /// <summary>
    /// The operator's dialog on a card error or a pause: shows textInfo and gives the chosen
    /// command, 1 Retry, 2 Ignore, 3 add this card and the rest to a new job, 4 Abort.
    /// </summary>
    public class FormInfo : Form
    {
        public string textInfo = "";
        public int command = 4;

        public FormInfo()
        {
            Text = "Печать карт";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(520, 150);
            Label label = new Label();
            label.Name = "labelInfo";
            label.SetBounds(12, 12, 496, 80);
            Controls.Add(label);
            string[] captions = { "Повторить", "Пропустить", "В новое задание", "Прервать" };
            for (int i = 0; i < captions.Length; i++)
            {
                Button button = new Button();
                button.Text = captions[i];
                button.SetBounds(12 + i * 126, 105, 118, 30);
                button.Tag = i + 1;
                button.Click += (s, e) => { command = (int)((Button)s).Tag; DialogResult = DialogResult.OK; };
                Controls.Add(button);
            }
            Load += (s, e) => label.Text = textInfo;
        }
    }
}
