// Stand-in for the maker's libraries I18N and CMachineControlLibrary (no registry serves them):
// only the members that ScanMachine calls, written from its callers.
using System.Windows.Forms;

namespace I18N
{
    /// <summary>
    /// The keys are English text: the stand-in gives each key back as it is.
    /// </summary>
    public class TextManagerBase
    {
        public string GetString(string key)
        {
            return key;
        }
    }
}

namespace CMachineControlLibrary
{
    public class CTraduction
    {
        static readonly I18N.TextManagerBase s_Instance = new I18N.TextManagerBase();

        public static I18N.TextManagerBase GetInstance()
        {
            return s_Instance;
        }
    }

    /// <summary>
    /// Asks the operator to confirm: OK gives DialogResult.OK, Cancel gives DialogResult.Cancel.
    /// </summary>
    public class ValQuitDlg : Form
    {
        // the first argument's meaning is not known from the callers (they pass false): the stand-in ignores it
        public ValQuitDlg(bool unused, string title, string message)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(360, 110);
            Label label = new Label { Text = message, Left = 12, Top = 12, Width = 336, Height = 50 };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 192, Top = 72 };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 273, Top = 72 };
            Controls.AddRange(new Control[] { label, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
