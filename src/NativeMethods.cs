/*
 * Wraps user32 calls that let the tray program type text into whichever window has focus, and
 * reads an encrypted file back as a string. BackSpacePress and SetLastText both follow the same
 * pattern. They first release the modifier keys the caller reports as held, then inject their
 * text, then press those same modifiers again so the keyboard state matches what the user is still
 * physically holding. BackSpacePress erases a given number of characters and types each character
 * by its virtual-key code. SetLastText hands the whole string to SendKeys.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;


namespace Textbausteine_tray
{
    public static class NativeMethods
    {
        #region General

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern int GetFocus();

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SendMessage(HandleRef hWnd, uint Msg, IntPtr wParam, string lParam);

        /// <summary>
        /// This is the message Windows posts to a window when a hotkey registered for it is
        /// pressed.
        /// </summary>
        internal const int WM_HOTKEY = 0x0312;

        #endregion

        #region Set Text

        /// <summary>
        /// This is the message number for setting a window's text, for use with the string overload
        /// of SendMessage above.
        /// </summary>
        public const uint WM_SETTEXT = 12;

        #endregion

        #region Key Events

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte key, byte scan, int flags, int extraInfo);

        [DllImport("user32.dll")]
        internal static extern short GetAsyncKeyState(Keys vKey);

        /// <summary>
        /// Passing 0 as the flags to keybd_event means a key press, and KEYEVENTF_KEYUP marks the
        /// matching release.
        /// </summary>
        private const int KEYEVENTF_EXTENDEDKEY = 0x1;
        private const int KEYEVENTF_KEYUP = 0x2;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern short VkKeyScan(char ch);

        /// <summary>
        /// VkKeyScan puts the virtual-key code in the low byte and the shift state in the high
        /// byte; for example, a result of 0x0141 gives hibyte 0x01 and lobyte 0x41.
        /// </summary>
        private static byte hibyte(short x)
        {
            return (byte)(x >> 8);
        }

        private static byte lobyte(short x)
        {
            return (byte)(x & 0xff);
        }      

        #endregion

        #region SendKeys

        /// <summary>
        /// The key goes through ParseKey, so the combined modifier flags Keys.Control, Keys.Shift
        /// and Keys.Alt become the single virtual keys keybd_event understands.
        /// </summary>
        internal static  void KeyDown(Keys key)
        {
            keybd_event(ParseKey(key), 0, 0, 0);

        }
        internal static void KeyUp(Keys key)
        {
            keybd_event(ParseKey(key), 0, KEYEVENTF_KEYUP, 0);
        }
        /// <summary>
        /// Takes a raw virtual-key byte, such as the low byte from VkKeyScan, and sends a press
        /// followed by a release.
        /// </summary>
        internal static void KeyPress(byte key)
        {
            keybd_event(key, 0, 0, 0);
            keybd_event(key, 0, KEYEVENTF_KEYUP, 0);
        }
        /// <summary>
        /// Each bool reports whether that modifier is currently held. Releasing those modifiers
        /// first keeps the Backspaces and typed characters from being read as shortcuts such as
        /// Ctrl+Backspace.
        /// </summary>
        internal static void BackSpacePress(string txt, int count, bool lstrg, bool lshift, bool lalt, bool rstrg, bool rshift, bool ralt)
        {
            short keyscan = 0;
            bool lsh = false;
            if (lstrg)
            {
                KeyUp(Keys.LControlKey);
            }
            if (lshift)
            {
                KeyUp(Keys.LShiftKey);
            }
            if (lalt)
            {
                KeyUp(Keys.LMenu);
            }

            if (rstrg)
            {
                KeyUp(Keys.RControlKey);
            }
            if (rshift)
            {
                KeyUp(Keys.RShiftKey);
            }
            if (ralt)
            {
                KeyUp(Keys.RMenu);
            }

            // This sends one press/release pair per character to erase, so a count of 3 deletes
            // three characters and a count of 0 or less sends none.
            for (int i = 1; i <= count; i++)
            {

                KeyDown(Keys.Back);
                KeyUp(Keys.Back);
            }

            foreach (char c in txt)
            {
                keyscan = VkKeyScan(c);
                // Bit 0 of the high byte means the character needs Shift, so Shift is held around
                // just that one key.
                if ((hibyte(keyscan) & 1) != 0)
                {
                    lsh = true;
                }

                if (lsh)
                {
                    KeyDown(Keys.LShiftKey);

                }
                NativeMethods.KeyPress(lobyte(keyscan));
                if (lsh)
                {
                    KeyUp(Keys.LShiftKey);
                }
                // The flag is reset so the next character decides its own Shift state.
                lsh = false;
            }
            // The modifiers released at the start are pressed again, so the keys the user is still
            // holding stay in effect once typing ends.
            if (lstrg)
            {
                KeyDown(Keys.LControlKey);
            }
            if (lshift)
            {
                KeyDown(Keys.LShiftKey);
            }
            if (lalt)
            {
                KeyDown(Keys.LMenu);
            }

            if (rstrg)
            {
                KeyDown(Keys.RControlKey);
            }
            if (rshift)
            {
                KeyDown(Keys.RShiftKey);
            }
            if (ralt)
            {
                KeyDown(Keys.RMenu);
            }
        }
        /// <summary>
        /// Uses the same release and restore pattern as BackSpacePress, but types through SendKeys.
        /// SendWait waits until the keystrokes are processed, and characters such as +, ^, % and
        /// braces are read as SendKeys commands unless escaped.
        /// </summary>
        internal static void SetLastText(string txt, bool lstrg, bool lshift, bool lalt, bool rstrg, bool rshift, bool ralt)
        {
            if (lstrg)
            {
                KeyUp(Keys.LControlKey);
            }
            if (lshift)
            {
                KeyUp(Keys.LShiftKey);
            }
            if (lalt)
            {
                KeyUp(Keys.LMenu);
            }

            if (rstrg)
            {
                KeyUp(Keys.RControlKey);
            }
            if (rshift)
            {
                KeyUp(Keys.RShiftKey);
            }
            if (ralt)
            {
                KeyUp(Keys.RMenu);
            }

            SendKeys.SendWait(txt);

            if (lstrg)
            {
                KeyDown(Keys.LControlKey);
            }
            if (lshift)
            {
                KeyDown(Keys.LShiftKey);
            }
            if (lalt)
            {
                KeyDown(Keys.LMenu);
            }

            if (rstrg)
            {
                KeyDown(Keys.RControlKey);
            }
            if (rshift)
            {
                KeyDown(Keys.RShiftKey);
            }
            if (ralt)
            {
                KeyDown(Keys.RMenu);
            }
        }
        #endregion
        #region Modifier Keys

        [Flags]
        internal enum ModifierKeys : int
        {
            MOD_ALT = 0x0001,
            MOD_CONTROL = 0x0002,
            MOD_SHIFT = 0x0004,
            MOD_WIN = 0x0008
        }
        #endregion
        #region DES - Functions
        private static string GenerateKey()
        {
            DESCryptoServiceProvider desCrypto = (DESCryptoServiceProvider)DESCryptoServiceProvider.Create();
            return ASCIIEncoding.ASCII.GetString(desCrypto.Key);
        }

        private static void EncryptFile(string sInputFilename, string sOutputFilename, string sKey)
        {
            FileStream fsInput = new FileStream(sInputFilename,
               FileMode.Open,
               FileAccess.Read);

            FileStream fsEncrypted = new FileStream(sOutputFilename,
               FileMode.Create,
               FileAccess.Write);
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            DES.Key = ASCIIEncoding.ASCII.GetBytes(sKey);
            DES.IV = ASCIIEncoding.ASCII.GetBytes(sKey);
            ICryptoTransform desencrypt = DES.CreateEncryptor();
            CryptoStream cryptostream = new CryptoStream(fsEncrypted,
               desencrypt,
               CryptoStreamMode.Write);

            byte[] bytearrayinput = new byte[fsInput.Length - 1 + 1];
            fsInput.Read(bytearrayinput, 0, bytearrayinput.Length);
            cryptostream.Write(bytearrayinput, 0, bytearrayinput.Length);
            cryptostream.Close();
            fsInput.Close();
            fsEncrypted.Close();
        }
        /// <summary>
        /// Decrypts the whole file through a CryptoStream and returns it as one string read by a
        /// StreamReader. The key and IV must match those used to write the file; otherwise reading
        /// throws or yields garbled text.
        /// </summary>
        internal static string DecryptFile(string sInputFilename)
        {
            string strRet = "";
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            DES.Key = ASCIIEncoding.ASCII.GetBytes("??]??H\u0003I");
            DES.IV = ASCIIEncoding.ASCII.GetBytes("??]??H\u0003I");
            FileStream fsread = new FileStream(sInputFilename,
               FileMode.Open,
               FileAccess.Read);
            ICryptoTransform desdecrypt = DES.CreateDecryptor();
            CryptoStream cryptostreamDecr = new CryptoStream(fsread,
               desdecrypt,
               CryptoStreamMode.Read);
            strRet = new StreamReader(cryptostreamDecr).ReadToEnd();
            cryptostreamDecr.Close();
            fsread.Close();
            return strRet;
        }
        #endregion

        /// <summary>
        /// A direct byte cast of a modifier flag loses it: Keys.Control is 0x00020000, so (byte)
        /// gives 0. These three cases map the flags to the real keys instead. Other Keys values
        /// such as LShiftKey (0xA0) already fit in one byte.
        /// </summary>
        private static byte ParseKey(Keys key)
        {
            switch (key)
            {
                case Keys.Control:
                    return (byte)Keys.ControlKey;
                case Keys.Shift:
                    return (byte)Keys.ShiftKey;
                case Keys.Alt:
                    return (byte)Keys.Menu;
                default:
                    return (byte)key;
            }
        }
    }
}
