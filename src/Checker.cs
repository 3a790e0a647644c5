using System;
using System.IO;
using System.Windows.Forms;
using Properties = TextModuleMan.Properties;

namespace Textbausteine_tray
{
    /// <summary>
    /// Tray-Symbol mit Menü und Lizenz der Anwendung; es gibt davon nur ein Objekt.
    /// </summary>
    public class Checker
    {
        private static Checker checker;

        private NotifyIcon trayicon = new NotifyIcon();

        /// <summary>
        /// Lizenznehmer und Benutzerzahl, beim Start einmal aus der Lizenzdatei gelesen.
        /// </summary>
        private string lz = "";
        private int uz = 1;

        private Checker()
        {
            // Ordner für Lizenzdatei, Textbausteindatei und Fehlerprotokoll
            string appdir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TextModuleMan\\";

            Directory.CreateDirectory(appdir);

            if (!File.Exists(appdir + Properties.Settings.Default.TextModuleFile))
            {
                File.WriteAllText(appdir + Properties.Settings.Default.TextModuleFile, "<Textbausteine />");
            }

            try
            {
                // Aufbau wie in btn_loadcode_Click: "Nummer;Benutzerzahl;Lizenznehmer"
                String[] sText = NativeMethods.DecryptFile(appdir + "tbsconfig.xml").Split(';');

                Convert.ToInt32(sText[0]);
                int i = Convert.ToInt32(sText[1]);

                lz = sText[2];
                uz = i;
            }
            catch
            {
                // Keine oder keine lesbare Lizenzdatei: ohne Lizenznehmer, ein Benutzer
            }

            ContextMenu menu = new ContextMenu();
            menu.MenuItems.Add("Konfiguration / Lizenz", menuKonfiguration_Click);
            menu.MenuItems.Add("Beenden", menuBeenden_Click);

            trayicon.Icon = Properties.Resources.trayicon;
            trayicon.Text = "Textbausteine";
            trayicon.ContextMenu = menu;
            trayicon.Visible = true;
        }

        public static Checker GetCheckerObject()
        {
            if (checker == null)
            {
                checker = new Checker();
            }

            return checker;
        }

        private void menuKonfiguration_Click(object sender, EventArgs e)
        {
            using (frm_keyinput frm = new frm_keyinput(lz, uz))
            {
                frm.ShowDialog();
            }
        }

        private void menuBeenden_Click(object sender, EventArgs e)
        {
            trayicon.Visible = false;

            Application.Exit();
        }
    }
}
