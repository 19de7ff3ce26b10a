using System.Windows.Forms;

namespace UpdateNotification
{
    // The offline notice: shown when the machine has no Internet connection.
    class Form3 : Form
    {
        public Form3()
        {
            Text = "Update Notification";
            Controls.Add(new Label { Text = "No Internet connection.", AutoSize = true, Left = 20, Top = 20 });
        }
    }
}
