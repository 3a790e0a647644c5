/*
 * Drives the Checker that runs in the test process through its tray menu, its dialogs and real key
 * presses sent by xdotool, and reaches private members by reflection. Every test begins with a new
 * temporary folder and a reset module file holding two modules. Dialogs is the core: a Windows
 * Forms timer hands each new window to the next step while start is blocked in a modal loop or in
 * Run's message pumping. The tray test is the only one that starts the program as a separate
 * process.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;
using Textbausteine_tray;

namespace TextModuleMan.Tests
{
    /// <summary>
    /// One test a job of the program, through the program's own code as Checker joins it, then
    /// the faults that the jobs rest on. Runs under Xvfb with HOME in a temporary folder (tests/run).
    /// </summary>
    [TestFixture]
    public class JobTests
    {
        /// <summary>
        /// Lets reflection reach private members of the program and of Windows Forms.
        /// </summary>
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Folder holding the module file that SetUp resets and the tests read back.
        /// </summary>
        static readonly string appdir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/TextModuleMan/";

        static readonly string exe = typeof(Checker).Assembly.Location;

        static ApplicationSettingsBase Settings
        {
            // Settings is internal, so its Default instance is fetched by reflection; the code
            // under test reads this same instance.
            get { return (ApplicationSettingsBase)typeof(Checker).Assembly.GetType("TextModuleMan.Properties.Settings").GetProperty("Default", all).GetValue(null, null); }
        }

        /// <summary>
        /// The codes differ in case; quick-create with "ADR" is expected to replace the text of
        /// "adr".
        /// </summary>
        const string modules = "<Textbausteine><Textbaustein Code=\"MFG\">Mit freundlichen Gruessen, Ihr Team!</Textbaustein>"
            + "<Textbaustein Code=\"adr\">Hauptstr. 1</Textbaustein></Textbausteine>";

        string dir;

        /// <summary>
        /// The keys are read once, when the Checker starts: a start key that types nothing in xterm.
        /// </summary>
        [TestFixtureSetUp]
        public void StartChecker()
        {
            Settings["TBStartKey"] = "Pause";
            // Creates the Checker with its tray icon and keys; Menu later calls GetCheckerObject
            // again to reach the icon.
            Checker.GetCheckerObject();
        }

        [SetUp]
        public void SetUp()
        {
            dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // With an empty path the tests expect the module file in appdir to be the one in use.
            Settings["TextModulePath"] = "";
            File.WriteAllText(appdir + "Textbausteine.xml", modules);
        }

        static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, all).Invoke(target, args);
        }

        static Control Find(Control form, string name)
        {
            // Single fails unless exactly one control in the whole tree has this name.
            return form.Controls.Find(name, true).Single();
        }

        static IEnumerable<Control> All(Control parent)
        {
            // Depth-first, each control listed after its children.
            return parent.Controls.Cast<Control>().SelectMany(c => All(c).Concat(new[] { c }));
        }

        static void Click(Control form, string button)
        {
            ((Button)Find(form, button)).PerformClick();
        }

        static void Menu(string text)
        {
            // Single requires exactly one menu item with this text.
            NotifyIcon icon = (NotifyIcon)typeof(Checker).GetField("trayicon", all).GetValue(Checker.GetCheckerObject());
            icon.ContextMenu.MenuItems.Cast<MenuItem>().Single(m => m.Text == text).PerformClick();
        }

        /// <summary>
        /// Runs start; each window that opens meanwhile goes, in turn, to the next step.
        /// </summary>
        static void Dialogs(Action start, params Action<Form>[] steps)
        {
            // Windows that were already open get no step.
            HashSet<Form> seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            int next = 0;
            Exception error = null;
            using (Timer timer = new Timer { Interval = 100 })
            {
                // The Tick handler runs on the UI thread, because modal dialogs and Run's DoEvents
                // keep pumping messages.
                timer.Tick += delegate
                {
                    // One new visible window per tick; windows beyond the last step are left
                    // alone.
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !seen.Contains(f));
                    if (form != null && next < steps.Length)
                    {
                        Action<Form> step = steps[next++];
                        // Marked as seen before the step runs, so a later tick can't pass the same
                        // window to another step.
                        seen.Add(form);
                        // Runs the step outside the Tick handler; if the step opens a modal
                        // window, the timer keeps ticking in that window's loop and hands it to
                        // the next step.
                        form.BeginInvoke((Action)delegate
                        {
                            try
                            {
                                step(form);
                            }
                            catch (Exception e)
                            {
                                // Keeps the first error, and closes the window so start returns
                                // instead of waiting forever.
                                error = error ?? e;
                                form.Close();
                            }
                        });
                    }
                };
                timer.Start();
                // Returns once the window opened by start has closed; disposing the timer then
                // stops any further steps.
                start();
            }
            if (error != null)
            {
                throw new Exception("step failed", error);
            }
            // For example, LoadingAFolderWithoutALicenceFails passes five steps, so five windows
            // must have opened.
            Assert.AreEqual(steps.Length, next, "windows opened");
        }

        /// <summary>
        /// A step for a message box: keeps its text and closes it.
        /// </summary>
        static Action<Form> Message(List<string> texts)
        {
            return f =>
            {
                texts.Add((string)f.GetType().GetField("msgbox_text", all).GetValue(f));
                f.Close();
            };
        }

        /// <summary>
        /// A step for the folder picker: picks the folder and clicks OK.
        /// </summary>
        static Action<Form> Folder(string path)
        {
            return f =>
            {
                // The picker's owner field holds the FolderBrowserDialog; its private selectedPath
                // becomes the chosen folder once OK is clicked.
                object dialog = f.GetType().GetField("owner", all).GetValue(f);
                typeof(FolderBrowserDialog).GetField("selectedPath", all).SetValue(dialog, path);
                All(f).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            };
        }

        /// <summary>
        /// xdotool's commands that type the keys, each held 100 ms as a person does
        /// </summary>
        static string Keys(params string[] keys)
        {
            // Keys("F9") gives " keydown F9 sleep 0.1 keyup F9 sleep 0.05"; the leading space lets
            // it follow "xdotool" directly.
            return string.Concat(keys.Select(k => " keydown " + k + " sleep 0.1 keyup " + k + " sleep 0.05"));
        }

        static void Run(string command)
        {
            // The command is wrapped in single quotes, so it must not contain any; inner quoting
            // uses double quotes.
            Process process = Process.Start("sh", "-c '" + command + "'");
            while (!process.HasExited)
            {
                // Pumping messages while waiting lets the Checker in this process react to the
                // keys, and lets Dialogs handle the windows they open.
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
        }

        [Test]
        public void TrayIconMenuBeendenEndsTheProgram()
        {
            // trayer provides a tray at the top left, so the icon sits near 12,12; the program
            // runs in its own process so that ending it leaves the tests running.
            Process trayer = Process.Start("trayer", "--edge top --align left --widthtype request --height 24");
            Process app = Process.Start("mono", exe);
            try
            {
                Run("sleep 6; xdotool mousemove 12 12 click 3 sleep 1 mousemove 60 43 click 1");
                Assert.IsTrue(app.WaitForExit(10000), "Beenden ends the program");
            }
            finally
            {
                // Clears up leftover processes even when the assertion fails.
                if (!app.HasExited)
                {
                    app.Kill();
                }
                trayer.Kill();
            }
        }

        [Test]
        public void SavedSettingsComeBackAtTheNextOpening()
        {
            List<string> texts = new List<string>();
            Dialogs(() => Menu("Konfiguration / Lizenz"), f =>
            {
                Find(f, "cbkeypreviewlist").Text = "F11";
                Find(f, "cbkeystart").Text = "Pause";
                Find(f, "cbschnell").Text = "F12";
                // An empty key count is expected to show as 7 at the next opening.
                Find(f, "edkeycount").Text = "";
                ((CheckBox)Find(f, "cbstrg")).Checked = true;
                ((CheckBox)Find(f, "cbshift")).Checked = true;
                Click(f, "btnaendern");
                f.Close();
            }, Message(texts));
            // Reload drops the in-memory values, so the second opening shows only what was saved.
            Settings.Reload();

            string shown = "";
            Dialogs(() => Menu("Konfiguration / Lizenz"), f =>
            {
                shown = string.Join(" ", new[] { "cbkeypreviewlist", "cbkeystart", "cbschnell", "edkeycount" }.Select(n => Find(f, n).Text)
                    .Concat(new[] { "cbstrg", "cbalt", "cbshift" }.Select(n => ((CheckBox)Find(f, n)).Checked.ToString())));
                f.Close();
            });
            Assert.AreEqual("Zur vollständigen Aktivierung müssen Sie die Anwendung neu starten!", texts.Single());
            // cbalt is never touched, hence False.
            Assert.AreEqual("F11 Pause F12 7 True False True", shown);
        }

        [Test]
        public void LoadingAFolderWithoutALicenceFails()
        {
            string other = Path.Combine(dir, "other");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "tbsconfig.xml"), "keine Lizenz");
            List<string> texts = new List<string>();
            Dialogs(() => Menu("Konfiguration / Lizenz"), f =>
            {
                ((TabControl)Find(f, "tabeinstellungen")).SelectedIndex = 1;
                // The first click picks dir, which has no tbsconfig.xml; the second picks other,
                // whose file holds no licence. Steps alternate picker and message to match.
                Click(f, "btn_loadcode");
                Click(f, "btn_loadcode");
                f.Close();
            }, Folder(dir), Message(texts), Folder(other), Message(texts));
            Assert.That(texts, Has.All.StartsWith("Fehler beim Laden der Lizenzdatei - "));
            Assert.AreEqual(2, texts.Count);
        }

        [Test]
        public void NetworkPathTakesTheTextModuleFile()
        {
            Dialogs(() => Menu("Konfiguration / Lizenz"), f =>
            {
                Call(f, "btn_netpath_Click", null, EventArgs.Empty);
                f.Close();
            }, Folder(dir));
            // A backslash is expected to be appended, even on this platform's forward-slash paths.
            Assert.AreEqual(dir + "\\", Settings["TextModulePath"]);
            Assert.AreEqual(File.ReadAllText(appdir + "Textbausteine.xml"), File.ReadAllText(Path.Combine(dir, "Textbausteine.xml")));
        }

        [Test]
        public void FailedCopyShowsThePathInForceAgain()
        {
            // Without the source file the copy fails, and the path field is expected to stay
            // empty.
            File.Delete(appdir + "Textbausteine.xml");
            List<string> texts = new List<string>();
            string shown = null;
            Dialogs(() => Menu("Konfiguration / Lizenz"), f =>
            {
                Call(f, "btn_netpath_Click", null, EventArgs.Empty);
                shown = Find(f, "ed_netzwerkpfad").Text;
                f.Close();
            }, Folder(dir), Message(texts));
            StringAssert.StartsWith("Fehler beim Kopieren von: ", texts.Single());
            Assert.AreEqual("", shown);
        }

        /// <summary>
        /// Opens the dialog on a network path whose netpc.lic holds these lines, and loads the list as a
        /// network licence does; returns the list, then netpc.lic.
        /// </summary>
        string[] LoadNetworkComputers(params string[] lines)
        {
            Settings["TextModulePath"] = dir + "/";
            File.WriteAllLines(Path.Combine(dir, "netpc.lic"), lines);
            string[] list = null;
            Dialogs(() => Menu("Konfiguration / Lizenz"), f =>
            {
                Call(f, "LadeNetworkPC");
                list = ((ListBox)Find(f, "networkpc")).Items.Cast<string>().ToArray();
                f.Close();
            });
            // The list box items followed by the lines of netpc.lic, so one comparison checks
            // both.
            return list.Concat(File.ReadAllLines(Path.Combine(dir, "netpc.lic"))).ToArray();
        }

        [Test]
        public void LocalComputerInAnotherCaseStandsOnce()
        {
            // A case variant that differs from the real name, e.g. "host1" gives "HOST1"; the
            // local computer must not be added a second time.
            string pname = SystemInformation.ComputerName.ToLower() == SystemInformation.ComputerName
                ? SystemInformation.ComputerName.ToUpper() : SystemInformation.ComputerName.ToLower();
            Assert.AreEqual(new[] { pname, pname }, LoadNetworkComputers(pname));
        }

        [Test]
        public void OneCharacterNameIsKeptAndEmptyLinesSkipped()
        {
            // The empty line is dropped and the local computer is appended after "X", in the list
            // and in the file.
            Assert.AreEqual(new[] { "X", SystemInformation.ComputerName, "X", SystemInformation.ComputerName },
                LoadNetworkComputers("X", ""));
        }

        [Test]
        public void NetworkComputersAreMirroredInNetpcLic()
        {
            Settings["TextModulePath"] = dir + "/";
            string lic = Path.Combine(dir, "netpc.lic");
            List<string[]> files = new List<string[]>();
            Dialogs(() => Menu("Konfiguration / Lizenz"), f =>
            {
                ((TabControl)Find(f, "tabeinstellungen")).SelectedIndex = 1;
                Find(f, "ed_networkpc").Text = "PC-ANNA";
                Click(f, "btninsert");
                files.Add(File.ReadAllLines(lic));
                Find(f, "ed_networkpc").Text = "";
                // An empty name adds nothing, so the file is unchanged.
                Click(f, "btninsert");
                files.Add(File.ReadAllLines(lic));
                Click(f, "btndelete");
                files.Add(File.ReadAllLines(lic));
                // Reloading an empty list adds the local computer and writes it to netpc.lic.
                Call(f, "LadeNetworkPC");
                files.Add(File.ReadAllLines(lic));
                f.Close();
            });
            Assert.AreEqual(new[] { "PC-ANNA" }, files[0]);
            Assert.AreEqual(new[] { "PC-ANNA" }, files[1]);
            Assert.AreEqual(new string[0], files[2]);
            Assert.AreEqual(new[] { SystemInformation.ComputerName }, files[3]);
        }

        [Test]
        public void StartKeyReplacesTheCodeWithItsText()
        {
            string output = Path.Combine(dir, "out.txt");
            // xterm runs cat into the output file, and $! is xterm's process id. "mfg" is replaced
            // by the text of "MFG" while the leading x stays; "qq" matches no module and stays as
            // typed.
            Run("xterm -e sh -c \"cat > " + output + "\" & xdotool search --sync --class xterm windowfocus --sync"
                + Keys("x", "m", "f", "g", "Pause", "Return", "q", "q", "Pause", "Return") + "; sleep 0.5; kill $!");
            Assert.AreEqual("xMit freundlichen Gruessen, Ihr Team!\nqq\n", File.ReadAllText(output));
        }

        [Test]
        public void PreviewListsTheModulesAndChoosingOneClosesIt()
        {
            string shown = "";
            Dialogs(() => Run("xdotool" + Keys("F9")), f =>
            {
                ListBox list = (ListBox)Find(f, "lb_textbausteine");
                // Index 1 is "adr", so ed_text should show "Hauptstr. 1".
                list.SelectedIndex = 1;
                shown = string.Join("|", list.Items.Cast<string>()) + "|" + Find(f, "ed_text").Text;
                Call(f, "lb_textbausteine_KeyDown", null, new KeyEventArgs(System.Windows.Forms.Keys.Enter));
                shown += "|" + f.DialogResult + "|" + f.GetType().GetProperty("Textbaustein").GetValue(f, null);
            });
            Assert.AreEqual("MFG|adr|Hauptstr. 1|OK|Hauptstr. 1", shown);
        }

        [Test]
        public void QuickCreateSavesOrReplacesAModule()
        {
            Func<string, string, Action<Form>> create = (code, text) => f =>
            {
                Find(f, "ed_code").Text = code;
                Find(f, "ed_text").Text = text;
                Click(f, "btn_ok");
            };
            // Each F10 opens one quick-create window. The third has an empty code and saves
            // nothing; "ADR" keeps the stored code "adr", and "gruss" is appended last.
            Dialogs(() => Run("xdotool" + Keys("F10") + " sleep 0.5" + Keys("F10") + " sleep 0.5" + Keys("F10")),
                create("gruss", "Guten Tag"), create("ADR", "Am Markt 2"), create("", "nichts"));
            Assert.AreEqual("<Textbausteine><Textbaustein Code=\"MFG\">Mit freundlichen Gruessen, Ihr Team!</Textbaustein>"
                + "<Textbaustein Code=\"adr\">Am Markt 2</Textbaustein><Textbaustein Code=\"gruss\">Guten Tag</Textbaustein></Textbausteine>",
                System.Xml.Linq.XDocument.Load(appdir + "Textbausteine.xml").ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
        }

        [Test]
        public void DomainErrorIsShownAndWrittenToUnhandledTxt()
        {
            MethodInfo main = typeof(Checker).Assembly.EntryPoint;
            List<string> texts = new List<string>();
            // A Windows Forms timer, so the tick runs on the UI thread once Main's message loop is
            // running.
            Timer raise = new Timer { Interval = 100 };
            raise.Tick += delegate
            {
                // Disposed first, so the error is raised only once.
                raise.Dispose();
                Delegate handlers = (Delegate)typeof(AppDomain).GetField("UnhandledException", all).GetValue(AppDomain.CurrentDomain);
                // Only handlers declared by the class of Main are called, not those of the test
                // runner.
                foreach (Delegate handler in handlers.GetInvocationList().Where(h => h.Method.DeclaringType == main.DeclaringType))
                {
                    handler.DynamicInvoke(AppDomain.CurrentDomain, new UnhandledExceptionEventArgs(new Exception("Testfehler"), false));
                }
            };
            raise.Start();
            Dialogs(() => main.Invoke(null, null), Message(texts));
            StringAssert.StartsWith("Whoops!", texts.Single());
            StringAssert.Contains("Message: Testfehler", File.ReadAllText(appdir + "unhandled.txt"));
        }
    }
}
