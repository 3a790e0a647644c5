/*
 * Starts a Windows Forms app that runs without a main form and sends unhandled errors to message
 * boxes, a log file and the Windows event log. Main attaches two AppDomain handlers and one
 * UI-thread handler before any other step, then calls Checker.GetCheckerObject and runs the
 * message loop. A domain-level error shows a fatal dialog and requests exit, and is also appended
 * to unhandled.txt. If writing that file fails, the failure goes to the event log, and terminating
 * errors are logged there as well. UI-thread errors let the user choose to abort, retry or ignore.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Textbausteine_tray
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {

            // The handlers are attached before any other startup step so that errors during
            // startup are also reported; a domain-level error is also written to unhandled.txt.
            AppDomain.CurrentDomain.UnhandledException+=new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            // Handlers run in the order they were added, so this file-logging handler runs after
            // the fatal dialog has been closed.
            AppDomain.CurrentDomain.UnhandledException+=new UnhandledExceptionEventHandler(myCurrentDomain_UnhandledException);
            Application.ThreadException+=new ThreadExceptionEventHandler(Application_ThreadException);

            try
            {
                Application.EnableVisualStyles();

                Checker.GetCheckerObject();

                // With no form passed, the loop keeps running until Application.Exit is called,
                // for example by the Abort choice or the fatal handler.
                Application.Run();
            }
            catch (Exception Err)
            {
                // Only exceptions that propagate out to Main arrive here; UI-thread exceptions go
                // to Application_ThreadException instead.
                MessageBox.Show(Err.Message);
            }
            
        }

        /// <summary>
        /// Behandelt unbehandelte Appdomain-Fehler
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender,UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception ex = (Exception)e.ExceptionObject;
                MessageBox.Show("Whoops! Please contact the developers with the following"
             + " information:\n\n"+ ex.Message + ex.StackTrace,
               "Fatal Error",MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }

            finally
            {
                // Sits in finally so that exit is still requested if the cast or the dialog
                // throws.
                Application.Exit();
            }
        }


        /// <summary>
        /// Behandlt unbehandelte GUI-Fehler
        /// </summary>
        public static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // Starts as Abort so that the application exits if showing the dialog throws; Retry
            // and Ignore both leave the loop running.
            DialogResult result = DialogResult.Abort;
            try
            {

                result = MessageBox.Show("Whoops! Please contact the developers with the following"
             + " information:\n\n" + e.Exception.Message + e.Exception.StackTrace,
               "Application Error", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Stop);
            }

            finally
            {
                if (result == DialogResult.Abort)
                    Application.Exit();
            }
        }

        private static void writeEventLog(string source, string log, string error) 
        {
            // The source is registered under the given log only once; later calls reuse it.
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source , log);
            EventLog.WriteEntry(source , error);
            // The same text is written twice: first as the default Information entry, then as a
            // Warning with event id 234.
            EventLog.WriteEntry(source , error , EventLogEntryType.Warning , 234);
        }

       #region Fehlerprotokollierung
        private static void myCurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string MyErrorLogSource = "TextbausteinMan";
            string MyErrorLog = "Application";
            // Starts empty so that the finally block can log whatever text was built before a
            // failure.
            var ErrorMessage = "";
            try
            {
                #region Fehler Details in Datei schreiben
                Exception runTimeException = (Exception)e.ExceptionObject;


                ErrorMessage = "++++++++++++++++++++++++++++Unerwarteter Computerfehler++++++++++++++++++++++++++++++++++++++++++++\r\n";
                ErrorMessage += DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss:fff") + "\r\n";
                // This appends e.IsTerminating, so the line ends in True or False.
                ErrorMessage += "Textbausteinanwendung - Fehlermeldung = " + e.IsTerminating + "\r\n";
                ErrorMessage += "------------------------------------------------------------------------------------------\r\n";
                ErrorMessage += "Exception:\r\n";
                ErrorMessage += "Message: " + runTimeException.Message + "\r\n";
                ErrorMessage += "Source:  " + runTimeException.Source + "\r\n";
                ErrorMessage += "StackTrace:  " + runTimeException.StackTrace + "\r\n";
                ErrorMessage += "==========================================================================================\r\n";
                ErrorMessage += "Innerexception Message: \r\n";
                if (runTimeException.InnerException != null)
                {
                    ErrorMessage += runTimeException.InnerException.Message + "\r\n";
                    ErrorMessage += "Source:  " + runTimeException.InnerException.Source + "\r\n";
                    ErrorMessage += "StackTrace:  " + runTimeException.InnerException.StackTrace + "\r\n";
                }
                ErrorMessage += "==========================================================================================\r\n";

                // The second argument opens the file in append mode. The TextModuleMan folder is
                // not created here, so a missing folder throws, and the catch sends that message
                // to the event log.
                using (StreamWriter fw = new StreamWriter(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\TextModuleMan\unhandled.txt", true))
                {
                    fw.WriteLine(ErrorMessage);
                    fw.Flush();
                    fw.Close();
                }
                #endregion
            }
            catch (Exception ex)
            {
                writeEventLog(MyErrorLogSource, MyErrorLog, ex.Message);
            }
            finally
            {
                // The full report goes to the event log only when the runtime is terminating, even
                // if the file write succeeded.
                if (e.IsTerminating)
                {
                    writeEventLog(MyErrorLogSource, MyErrorLog, ErrorMessage);
                }
            }
        }
        #endregion


    }
}
