using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Properties = TextModuleMan.Properties;

namespace Textbausteine_tray
{
    /// <summary>
    /// Tray-Symbol mit Menü, Lizenz und Tastenabfrage der Anwendung; es gibt davon nur ein Objekt.
    /// </summary>
    public class Checker
    {
        /// <summary>
        /// Ordner für Lizenzdatei, Textbausteindatei und Fehlerprotokoll
        /// </summary>
        internal static readonly string appdir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TextModuleMan\\";

        /// <summary>
        /// Set only by GetCheckerObject; the constructor is private, so every caller shares this
        /// one object.
        /// </summary>
        private static Checker checker;

        private NotifyIcon trayicon = new NotifyIcon();

        private Timer keytimer = new Timer();

        /// <summary>
        /// Lizenznehmer und Benutzerzahl, beim Start einmal aus der Lizenzdatei gelesen.
        /// </summary>
        private string lz = "";
        private int uz = 1;

        /// <summary>
        /// Tasten aus der Konfiguration, beim Start einmal gelesen.
        /// </summary>
        private Keys startkey;
        private Keys previewkey;
        private Keys insertkey;
        private int keycount = Properties.Settings.Default.TBKeyCount;
        private bool strg = Properties.Settings.Default.STRGKey;
        private bool alt = Properties.Settings.Default.Altkey;
        private bool shift = Properties.Settings.Default.Shiftkey;

        /// <summary>
        /// Die zuletzt getippten Buchstaben und Ziffern, höchstens keycount
        /// </summary>
        private string buffer = "";

        /// <summary>
        /// Key state at the previous tick, indexed by the Keys value. Only an up-to-down change
        /// counts as a press, so a held key fires once.
        /// </summary>
        private bool[] keydown = new bool[256];

        private Checker()
        {
            Directory.CreateDirectory(appdir);

            if (!File.Exists(appdir + Properties.Settings.Default.TextModuleFile))
            {
                // An empty root element gives LadeTextbausteine a document to parse on first
                // start.
                File.WriteAllText(appdir + Properties.Settings.Default.TextModuleFile, "<Textbausteine />");
            }

            try
            {
                // Aufbau wie in btn_loadcode_Click: "Nummer;Benutzerzahl;Lizenznehmer"
                String[] sText = NativeMethods.DecryptFile(appdir + "tbsconfig.xml").Split(';');

                // The result is dropped. The call only makes a non-numeric first field throw, so
                // such a file counts as no licence.
                Convert.ToInt32(sText[0]);
                int i = Convert.ToInt32(sText[1]);

                // Both fields are set only after every part has parsed, so a bad file never leaves
                // one of them half read.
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

            // A name that does not parse leaves Keys.None. The tick loop never reports that value,
            // so that hotkey is off.
            Enum.TryParse(Properties.Settings.Default.TBStartKey, out startkey);
            Enum.TryParse(Properties.Settings.Default.TBPreviewKey, out previewkey);
            Enum.TryParse(Properties.Settings.Default.TBKeyInsert, out insertkey);

            // Ticks run every 20 ms on this thread's message loop. A key must be down at one of
            // these polls to be seen.
            keytimer.Interval = 20;
            keytimer.Tick += keytimer_Tick;
            keytimer.Start();
        }

        /// <summary>
        /// The first call builds the icon, the timer and the licence values; later calls return
        /// that object.
        /// </summary>
        public static Checker GetCheckerObject()
        {
            if (checker == null)
            {
                checker = new Checker();
            }

            return checker;
        }

        /// <summary>
        /// Die Textbausteindatei: im Netzwerkpfad, wenn einer gesetzt ist, sonst im Anwendungsordner
        /// </summary>
        internal static string TextModuleFilePath()
        {
            string path = Properties.Settings.Default.TextModulePath;

            // The path is joined without a separator, so TextModulePath must end with one.
            return (path != "" ? path : appdir) + Properties.Settings.Default.TextModuleFile;
        }

        internal static XDocument LadeTextbausteine()
        {
            // Read anew on each call, so changes to the file show at the next use.
            return XDocument.Parse(File.ReadAllText(TextModuleFilePath()));
        }

        /// <summary>
        /// Der Textbaustein mit diesem Code, Groß- und Kleinschreibung gleich; null, wenn es keinen gibt
        /// </summary>
        internal static XElement SucheTextbaustein(XDocument doc, string code)
        {
            // A module without a Code attribute never matches a non-null code.
            return doc.Root.Elements("Textbaustein").FirstOrDefault(b => String.Compare((string)b.Attribute("Code"), code, true) == 0);
        }

        /// <summary>
        /// Speichert einen Textbaustein; einer mit gleichem Code bekommt den neuen Text.
        /// </summary>
        internal static void SpeichereTextbaustein(string code, string text)
        {
            XDocument doc = LadeTextbausteine();
            XElement baustein = SucheTextbaustein(doc, code);

            if (baustein == null)
            {
                baustein = new XElement("Textbaustein", new XAttribute("Code", code));
                doc.Root.Add(baustein);
            }

            // A found module keeps the spelling of its stored Code; only the text is replaced.
            baustein.Value = text;

            File.WriteAllText(TextModuleFilePath(), doc.ToString());
        }

        private static bool IsDown(Keys key)
        {
            // Only the high bit counts: the key is down at the moment of this call.
            return (NativeMethods.GetAsyncKeyState(key) & 0x8000) != 0;
        }

        private void keytimer_Tick(object sender, EventArgs e)
        {
            // Starts at 8, past the mouse button codes, so clicks neither type into the buffer nor
            // clear it.
            for (int i = 8; i < keydown.Length; i++)
            {
                bool down = IsDown((Keys)i);
                bool pressed = down && !keydown[i];

                keydown[i] = down;

                if (pressed)
                {
                    KeyPressed((Keys)i);
                }
            }
        }

        private void KeyPressed(Keys key)
        {
            // Each modifier must match its setting exactly. An extra one held, say Alt when only
            // Ctrl is set, stops every hotkey.
            bool modifiers = IsDown(Keys.ControlKey) == strg && IsDown(Keys.Menu) == alt && IsDown(Keys.ShiftKey) == shift;

            // Hotkeys are tested before the letter branch, so a letter set as a hotkey is not
            // buffered when the modifiers match.
            if (modifiers && key == startkey)
            {
                TextbausteinEinfuegen();
            }
            else if (modifiers && key == previewkey)
            {
                Vorschau();
            }
            else if (modifiers && key == insertkey)
            {
                using (frm_schnellanlage frm = new frm_schnellanlage(keycount))
                {
                    frm.ShowDialog();
                }
            }
            else if (key <= Keys.Z && Char.IsLetterOrDigit((char)key))
            {
                // Keys A to Z and D0 to D9 share their codes with upper-case ASCII, so the buffer
                // holds upper case. Numpad digits lie above Keys.Z and clear it.
                buffer += (char)key;
                // Keeps the last keycount characters: with keycount 3, "ABCD" becomes "BCD".
                buffer = buffer.Substring(Math.Max(0, buffer.Length - keycount));

                return;
            }
            else if ((key >= Keys.ShiftKey && key <= Keys.Menu) || (key >= Keys.LShiftKey && key <= Keys.RMenu))
            {
                // Shift, Ctrl and Alt on either side leave the buffer as it is, so typing a
                // capital keeps the code.
                return;
            }

            // Any other key, and every hotkey action, empties the buffer, so one code is replaced
            // only once.
            buffer = "";
        }

        /// <summary>
        /// Ersetzt das längste Ende des Puffers, das Code eines Textbausteins ist, durch dessen Text.
        /// </summary>
        private void TextbausteinEinfuegen()
        {
            XDocument doc = LadeTextbausteine();

            // Longest ending first: for "XMFG" it tries "XMFG", then "MFG". An empty buffer does
            // nothing.
            for (int len = buffer.Length; len > 0; len--)
            {
                XElement baustein = SucheTextbaustein(doc, buffer.Substring(buffer.Length - len));

                if (baustein != null)
                {
                    // len is the number of typed characters the code took up.
                    NativeMethods.BackSpacePress(baustein.Value, len, IsDown(Keys.LControlKey), IsDown(Keys.LShiftKey), IsDown(Keys.LMenu),
                        IsDown(Keys.RControlKey), IsDown(Keys.RShiftKey), IsDown(Keys.RMenu));

                    return;
                }
            }
        }

        /// <summary>
        /// Zeigt die Textbausteine; der gewählte wird in das Programm geschrieben, das den Fokus hatte.
        /// </summary>
        private void Vorschau()
        {
            using (frm_vorschau frm = new frm_vorschau(LadeTextbausteine()))
            {
                if (frm.ShowDialog() == DialogResult.OK)
                {
                    NativeMethods.SetLastText(frm.Textbaustein, IsDown(Keys.LControlKey), IsDown(Keys.LShiftKey), IsDown(Keys.LMenu),
                        IsDown(Keys.RControlKey), IsDown(Keys.RShiftKey), IsDown(Keys.RMenu));
                }
            }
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
            // Hidden before exit so the icon does not stay in the notification area.
            trayicon.Visible = false;

            Application.Exit();
        }
    }
}
