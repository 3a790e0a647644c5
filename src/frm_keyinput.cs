/*
 * Lets the user pick key settings, choose a shared folder for the text module file, load a
 * tbsconfig.xml into the per-user application data folder, and keep a list of computer names in
 * netpc.lic inside the chosen folder. The constructor fills the controls from
 * Properties.Settings.Default, and only when tbsconfig.xml already exists does it use lz and uz to
 * enable the folder button and read the computer list. The field uzahl holds uz, or the second
 * field read by btn_loadcode_Click, and decides whether picking a folder reloads the list. The
 * list is rewritten to netpc.lic after each insert and delete, while key settings are saved only
 * by btnaendern_Click.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Properties = TextModuleMan.Properties;

namespace Textbausteine_tray
{
    public partial class frm_keyinput : Form
    {

        /// <summary>
        /// Only values above 1 make btn_netpath_Click reload the computer list; 0 and 1 do not.
        /// </summary>
        private int uzahl = 1;

        public frm_keyinput(string lz, int uz)
        {
            InitializeComponent();

            ToolTip tooltip1 = new ToolTip();

            Array values = Enum.GetValues(typeof(Keys));

            // Each Keys member name goes into all three combo boxes, and the stored settings are
            // compared against these same strings.
            foreach (Keys v in values)
            {
                cbkeypreviewlist.Items.Add(v.ToString());
                cbkeystart.Items.Add(v.ToString());
                cbschnell.Items.Add(v.ToString());
            };

            cbkeypreviewlist.Text = Properties.Settings.Default.TBPreviewKey;
            cbkeystart.Text = Properties.Settings.Default.TBStartKey;
            cbschnell.Text = Properties.Settings.Default.TBKeyInsert;

            // TBKeyCount is an int setting shown as text; btnaendern_Click parses it back.
            edkeycount.Text = Properties.Settings.Default.TBKeyCount.ToString();
            cbalt.Checked = Properties.Settings.Default.Altkey;
            cbstrg.Checked = Properties.Settings.Default.STRGKey;
            cbshift.Checked = Properties.Settings.Default.Shiftkey;

            //Setup ToolTip, ohne Abschaltung
            tooltip1.AutoPopDelay = 5000;
            tooltip1.InitialDelay = 1000;
            tooltip1.ReshowDelay = 500;

            // Anzeige der ToolTips
            tooltip1.ShowAlways = true;

            // Bei Aktivierung mit der Maus
            tooltip1.SetToolTip(btnaendern, "Änderungen Konfiguration übernehmen");

            // Anzeige der ToolTips
            tooltip1.ShowAlways = true;

            // Bei Aktivierung mit der Maus
            tooltip1.SetToolTip(btndelete, "Computer aus Liste Löschen");

            // Anzeige der ToolTips
            tooltip1.ShowAlways = true;

            // Bei Aktivierung mit der Maus
            tooltip1.SetToolTip(btninsert, "Computer in Liste einfügen");

            // Anzeige der ToolTips
            tooltip1.ShowAlways = true;

            // Bei Aktivierung mit der Maus
            tooltip1.SetToolTip(btn_netpath, "Netzwerkpfad auswählen und zuweisen");

            // Set before the file check, so btn_netpath_Click sees uz even when tbsconfig.xml is
            // missing.
            uzahl = uz;

            networkpc.Items.Clear();

            ed_netzwerkpfad.Text = Properties.Settings.Default.TextModulePath;

            //Lizenzdatei existiert
            if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TextModuleMan\\tbsconfig.xml"))
            {
                ed_lizenznehmer.Text = lz;

                //Mit Netzwerkzugriff
                if (uz > 1 || uz == 0)
                {
                    btn_netpath.Enabled = true;
                    cb_network.Checked = true;

                    if (uz > 1)
                    {
                        LadeNetworkPC();
                    }
                }
            }
        }

        private void SpeichereNetworkPC()
        {
            // Overwrites netpc.lic (append false) with one list item per line in the system
            // default encoding.
            var outputFile = new StreamWriter(ed_netzwerkpfad.Text + "\\netpc.lic", false, System.Text.Encoding.Default);

            for (int i = 0; i < networkpc.Items.Count; i++)
            {
                outputFile.WriteLine(networkpc.Items[i]);
            }

            outputFile.Close();

            // Selecting the first entry after each save gives btndelete_Click an entry to act on.
            if (networkpc.Items.Count > 0)
            {
                networkpc.SelectedIndex = 0;
            };
        }

        /// <summary>
        /// Rebuilds the list from netpc.lic and makes sure this computer's name is in it; the file
        /// is written back only when the name had to be added, or created holding just this name
        /// when it is missing.
        /// </summary>
        private void LadeNetworkPC()
        {
            networkpc.Items.Clear();

            if (File.Exists(ed_netzwerkpfad.Text + "\\netpc.lic"))
            {
                StreamReader inputFile = new StreamReader(ed_netzwerkpfad.Text + "\\netpc.lic");

                while (!inputFile.EndOfStream)
                {
                    string line = inputFile.ReadLine();

                    // Empty lines are skipped, so blank trailing lines never become list entries.
                    if (line != null && line.Length > 0)
                    {
                        networkpc.Items.Add(line);
                    };
                }

                inputFile.Close();

                if (networkpc.Items.Count > 0)
                {
                    networkpc.SelectedIndex = 0;
                };

                // Example: a file with PC1 and PC2 read on computer PC3 gives the list PC1, PC2,
                // PC3 and rewrites the file with three lines; read on PC2, nothing is written.
                string pname = SystemInformation.ComputerName;

                // FindStringExact ignores case, so the name stands once in whatever case it was saved.
                if (networkpc.FindStringExact(pname) < 0)
                {
                    networkpc.Items.Add(pname);

                    SpeichereNetworkPC();
                };
            }
            else 
            {
                networkpc.Items.Add(SystemInformation.ComputerName);
                SpeichereNetworkPC();
            }
        }

        private void btn_netpath_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            fbd.Description = "Netzwerkpfad auswählen";

            fbd.SelectedPath = ed_netzwerkpfad.Text;

            DialogResult result = fbd.ShowDialog(this);

            if (result == DialogResult.OK)
            {

                // The trailing backslash lets TextModuleFile and netpc.lic be appended directly,
                // and TextModulePath is stored with it.
                ed_netzwerkpfad.Text = fbd.SelectedPath + "\\";

                // Copying from the application data folder happens only when the chosen folder has
                // no text module file, so an existing shared file is kept.
                if (!File.Exists(ed_netzwerkpfad.Text + Properties.Settings.Default.TextModuleFile))
                {
                    try
                    {
                        File.Copy(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TextModuleMan\\" +
                            Properties.Settings.Default.TextModuleFile, ed_netzwerkpfad.Text + Properties.Settings.Default.TextModuleFile, true);

                        // The new path is saved only after the copy succeeds. If the copy fails,
                        // the stored path stays as it was and the text box shows it again.
                        Properties.Settings.Default.TextModulePath = ed_netzwerkpfad.Text;

                        Properties.Settings.Default.Save();
                    }
                    catch
                    {
                        MessageBox.Show("Fehler beim Kopieren von: "+ed_netzwerkpfad.Text+Properties.Settings.Default.TextModuleFile);

                        ed_netzwerkpfad.Text = Properties.Settings.Default.TextModulePath;
                    };
                }
                else
                {
                    Properties.Settings.Default.TextModulePath = ed_netzwerkpfad.Text;

                    Properties.Settings.Default.Save();
                }

                // This runs after a failed copy too, reading from the stored path that the text
                // box was reset to.
                if (uzahl > 1)
                {
                    LadeNetworkPC();
                }
            }
        }

        /// <summary>
        /// Copies tbsconfig.xml from a chosen folder into the application data folder, reads its
        /// fields and updates uzahl, the network controls and the displayed name.
        /// </summary>
        private void btn_loadcode_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            fbd.Description = "Lizenzdatei-Pfad auswählen";
            fbd.SelectedPath = "C:\\";

            DialogResult result = fbd.ShowDialog(this);
           
            if (result == DialogResult.OK)
            {
                try
                {
                    string tmppath = fbd.SelectedPath+"\\tbsconfig.xml";
                    string tmppath2 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TextModuleMan\\tbsconfig.xml";

                    // The case-insensitive comparison skips the copy when the user picked the
                    // application data folder itself, since a file cannot be copied onto itself.
                    if (String.Compare(tmppath, tmppath2, true) != 0)
                    {
                        System.IO.File.Copy(tmppath, tmppath2, true);
                    };

                    String AText2 = NativeMethods.DecryptFile(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TextModuleMan\\tbsconfig.xml");

                    // Fields are split on semicolons: field 0 must parse as an integer, field 1
                    // becomes uzahl and field 2 is shown as the name. Example: "5;3;Name" sets
                    // uzahl to 3, enables the network controls and opens the folder dialog.
                    String[] sText2 = AText2.Split(';');
                    try
                    {
                        // The result is discarded; the call only checks that field 0 is numeric
                        // and throws into the inner catch otherwise.
                        Convert.ToInt32(sText2[0]);
                        int i = Convert.ToInt32(sText2[1]);

                        uzahl = i;

                        if (i > 1 || i == 0)
                        {
                            btn_netpath.Enabled = true;
                            cb_network.Checked = true;
                            // Folder selection runs at once, which also reloads the computer list
                            // when i is above 1.
                            btn_netpath_Click(sender, e);
                        }
                        else
                        {
                            btn_netpath.Enabled = false;
                            cb_network.Checked = false;
                        }

                    // Reached only after both numbers parsed; fewer than three fields throw here
                    // and land in the inner catch.
                    ed_lizenznehmer.Text = sText2[2];
                        MessageBox.Show("Zur vollständigen Aktivierung müssen Sie die Anwendung neu starten!");
                    }
                    catch (Exception e1)
                    {
                        MessageBox.Show("Fehler beim Laden der Lizenzdatei - " + e1.Message);
                    };
                }
                catch (Exception e2)
                {
                    // Catches failures of the copy or the read, for example when the chosen folder
                    // holds no tbsconfig.xml.
                    MessageBox.Show("Fehler beim Laden der Lizenzdatei - " + e2.Message);
                }
            }
        }

        private void btninsert_Click(object sender, EventArgs e)
        {
            // Empty text is ignored; names are not checked for duplicates, so the same name can be
            // added twice.
            if (ed_networkpc.Text.Length > 0)
            {
                networkpc.Items.Add(ed_networkpc.Text);
                SpeichereNetworkPC();
            };
        }

        private void btndelete_Click(object sender, EventArgs e)
        {
            if (networkpc.SelectedIndex >= 0)
            {
                networkpc.Items.RemoveAt(networkpc.SelectedIndex);
            };

            // Saves even when nothing was selected, rewriting the unchanged list.
            SpeichereNetworkPC();
        }

        private void btnaendern_Click(object sender, EventArgs e)
        {
            Properties.Settings.Default.TBPreviewKey = cbkeypreviewlist.Text;
            Properties.Settings.Default.TBStartKey = cbkeystart.Text;
            Properties.Settings.Default.TBKeyInsert = cbschnell.Text;

            // Text that is not a number or does not fit an int falls back to 7; for example "abc"
            // saves 7 and "12" saves 12.
            try
            {
                Properties.Settings.Default.TBKeyCount = Convert.ToInt32(edkeycount.Text);
            }
            catch
            {
                Properties.Settings.Default.TBKeyCount = 7;
            };
            
            Properties.Settings.Default.Altkey = cbalt.Checked;
            Properties.Settings.Default.STRGKey = cbstrg.Checked;
            Properties.Settings.Default.Shiftkey = cbshift.Checked;
    
            Properties.Settings.Default.Save();

            MessageBox.Show("Zur vollständigen Aktivierung müssen Sie die Anwendung neu starten!");
        }

    }
}
