/*
 * Shows the preview dialog: the Textbaustein elements of the given document are copied in order
 * into a list, and their Code attributes fill the list box in that same order, so a list box index
 * is also a list index. Choosing an entry shows its text in ed_text. A double-click, or Enter
 * while an entry is selected, sets DialogResult to OK, and the caller then reads Textbaustein.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Textbausteine_tray
{
    /// <summary>
    /// Vorschaufenster: listet die Textbausteine und zeigt den Text des gewählten.
    /// </summary>
    public partial class frm_vorschau : Form
    {
        private List<XElement> bausteine;

        public frm_vorschau(XDocument doc)
        {
            InitializeComponent();

            bausteine = doc.Root.Elements("Textbaustein").ToList();

            foreach (XElement baustein in bausteine)
            {
                lb_textbausteine.Items.Add((string)baustein.Attribute("Code"));
            }

            // Selecting index 0 raises SelectedIndexChanged, so the first text shows at once; with
            // no modules SelectedIndex stays -1.
            if (lb_textbausteine.Items.Count > 0)
            {
                lb_textbausteine.SelectedIndex = 0;
            };
        }

        /// <summary>
        /// Text des gewählten Textbausteins
        /// </summary>
        public string Textbaustein
        {
            // Needs a selection: with SelectedIndex at -1 the list indexer throws. Value joins all
            // text inside the element.
            get { return bausteine[lb_textbausteine.SelectedIndex].Value; }
        }

        private void lb_textbausteine_SelectedIndexChanged(object sender, EventArgs e)
        {
            ed_text.Text = Textbaustein;
        }

        private void lb_textbausteine_DoubleClick(object sender, EventArgs e)
        {
            Auswaehlen();
        }

        private void lb_textbausteine_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                Auswaehlen();
            };
        }

        private void Auswaehlen()
        {
            // Without this guard an empty list could still end the dialog with OK.
            if (lb_textbausteine.SelectedIndex >= 0)
            {
                DialogResult = DialogResult.OK;
            };
        }
    }
}
