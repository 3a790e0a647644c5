using System;
using System.Windows.Forms;

namespace Textbausteine_tray
{
    /// <summary>
    /// Schnellanlage: nimmt Code und Text eines neuen Textbausteins auf.
    /// </summary>
    public partial class frm_schnellanlage : Form
    {
        public frm_schnellanlage(int keycount)
        {
            InitializeComponent();

            ed_code.MaxLength = keycount;
        }

        private void btn_ok_Click(object sender, EventArgs e)
        {
            // Ohne Code wird nichts gespeichert; ein Textbaustein mit gleichem Code wird ersetzt.
            if (ed_code.Text.Length > 0)
            {
                Checker.SpeichereTextbaustein(ed_code.Text, ed_text.Text);
            };

            Close();
        }
    }
}
