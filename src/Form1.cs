using System.Windows.Forms;

namespace UpdateNotification
{
    // The update notice: shown when the support page offers another package than the one recorded here.
    class Form1 : Form
    {
        public Form1()
        {
            Text = "Update Notification";
            Controls.Add(new Label { Text = "A new version is available.", AutoSize = true, Left = 20, Top = 20 });
        }
    }
}
