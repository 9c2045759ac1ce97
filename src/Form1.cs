using System;
using System.Drawing;
using System.Windows.Forms;
namespace UPG
{
    public class Form1 : Form
    {
        private Button _graphButton;

        public Form1()
        {
            Text = "УПГ";
            Size = new Size(300, 150);
            StartPosition = FormStartPosition.CenterScreen;
            _graphButton = new Button();
            _graphButton.Text = "График";
            _graphButton.Location = new Point(90, 40);
            _graphButton.Size = new Size(100, 30);
            _graphButton.Click += GraphButton_Click;
            Controls.Add(_graphButton);
        }

        /// <summary>
        /// Opens the chart window on the current log and hides the main window; the chart window
        /// shows it again when it closes.
        /// </summary>
        private void GraphButton_Click(object sender, EventArgs e)
        {
            GraphForm graphForm = new GraphForm(DS18b20.path, DateTime.Now, this);
            graphForm.Show();
            Hide();
        }
    }
}
