/*
 * Wraps the user32 calls the borderless window needs: finding and signalling a running instance,
 * forwarding presses on the page to the window frame, showing the system menu, and opening links
 * in the system browser. A window marks itself with SetProp under ShowMeProp, holding a message
 * number. FindInstance enumerates top-level windows whose property holds that exact value, and
 * ProcessOf gives the process that owns each one. MainForm's WndProc shows its window when it
 * receives that message. QuietMode and OffscreenShift let tests run without dialogs or a visible
 * window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using MiroRel.Core;

namespace MiroRel
{
    /// <summary>Mensajes y códigos de Win32 que usa la ventana.</summary>
    internal static class Constants
    {
        /// <summary>
        /// Win32 hit-test codes and non-client mouse messages. HTLEFT through HTBOTTOMRIGHT is the
        /// contiguous range of border codes that IsSizingHit checks.
        /// </summary>
        public const int HTCAPTION = 2;
        public const int WM_NCLBUTTONDOWN = 0x00A1;
        public const int WM_NCLBUTTONDBLCLK = 0x00A3;
        public const int WM_NCRBUTTONDOWN = 0x00A4;
        public const int WM_NCRBUTTONUP = 0x00A5;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int HTLEFT = 10;
        public const int HTBOTTOMRIGHT = 17;
    }

    /// <summary>Lo que la ventana necesita de Windows (user32) y de las pruebas sin pantalla.</summary>
    internal static class Native
    {
        public const string ShowMeProp = "MiroRel.ShowMe";
        /// <summary>
        /// The standard Win32 handle value for posting a message to every top-level window.
        /// </summary>
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        /// <summary>Sin diálogos ni reenvío de pulsaciones: las pruebas (--smoke, --quiet).</summary>
        public static bool QuietMode { get; set; }

        /// <summary>Píxeles a la izquierda de los monitores donde nace la ventana; 0 = en pantalla.</summary>
        public static int OffscreenShift { get; private set; }

        /// <summary>
        /// MainForm's constructor reads the shift, so this must be called before the form is
        /// created. The window then starts 4000 pixels left of the virtual screen.
        /// </summary>
        public static void UseOffscreen()
        {
            OffscreenShift = 4000;
        }

        /// <summary>Un MessageBox; en modo silencioso se anota la pregunta y se contesta lo seguro.</summary>
        public static DialogResult Ask(IWin32Window owner, string text, MessageBoxButtons buttons, MessageBoxIcon icon, DialogResult safe)
        {
            if (QuietMode)
            {
                Log.Info("pregunta sin mostrar (modo silencioso): " + text.Replace("\n", " ") + " → " + safe);
                return safe;
            }
            // For Yes/No with No as the safe answer, No is the default button, so pressing Enter
            // picks the safe choice. Every other case defaults to the first button.
            var def = buttons == MessageBoxButtons.YesNo && safe == DialogResult.No ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1;
            return MessageBox.Show(owner, text, "Buddy Rush Adventure", buttons, icon, def);
        }

        /// <summary>Abre una dirección en el navegador del sistema (fuera de Windows, $BROWSER o xdg-open).</summary>
        public static void OpenExternal(string url)
        {
            try
            {
                // On Unix the browser command comes from $BROWSER, or xdg-open when it is unset,
                // with the URL quoted as one argument. Elsewhere the shell opens the URL with its
                // registered handler. Any failure is only logged.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("BROWSER") ?? "xdg-open", "\"" + url + "\"") { UseShellExecute = false });
                else
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Warn("no se pudo abrir " + url + ": " + ex.Message);
            }
        }

        /// <summary>Las ventanas del launcher que ya corre, marcadas con ese mensaje.</summary>
        public static IList<IntPtr> FindInstance(int msg)
        {
            var found = new List<IntPtr>();
            EnumWindows((hWnd, l) =>
            {
                // The property's value is compared with the message number, and every top-level
                // window is visited.
                if (GetProp(hWnd, ShowMeProp) == new IntPtr(msg)) found.Add(hWnd);
                return true;
            }, IntPtr.Zero);
            return found;
        }

        public static int ProcessOf(IntPtr hWnd)
        {
            GetWindowThreadProcessId(hWnd, out int pid);
            return pid;
        }

        public static bool IsSizingHit(int hitTest)
        {
            // Border codes from left (10) through bottom-right (17) count as sizing; caption (2)
            // falls outside the range.
            return hitTest >= Constants.HTLEFT && hitTest <= Constants.HTBOTTOMRIGHT;
        }

        public static void ForwardPress(IntPtr formHandle, int hitTest, IntPtr lParam)
        {
            // Releases the mouse capture, then sends a non-client button-down with the given hit
            // code, so Windows handles the press as one on that part of the frame, such as a move
            // or a resize.
            ReleaseCapture();
            SendMessage(formHandle, Constants.WM_NCLBUTTONDOWN, new IntPtr(hitTest), lParam);
        }

        public static void ForwardCaptionPress(IntPtr formHandle, IntPtr lParam)
        {
            ForwardPress(formHandle, Constants.HTCAPTION, lParam);
        }

        public static IntPtr WndProcOf(IntPtr hWnd)
        {
            // GetWindowLongPtr is used in 64-bit processes; on 32-bit the int result is widened to
            // a pointer.
            return IntPtr.Size == 8 ? GetWindowLongPtr(hWnd, -4) : new IntPtr(GetWindowLong(hWnd, -4));
        }

        /// <summary>La primera ventana hija: la de WebView2.</summary>
        public static IntPtr FirstChild(IntPtr hWnd)
        {
            return GetWindow(hWnd, 5);
        }

        /// <summary>El menú del sistema de la ventana, donde está el ratón.</summary>
        public static void SystemMenu(IntPtr hWnd)
        {
            var p = Cursor.Position;
            // The return value is used as the chosen command, with 0 when the menu is dismissed.
            // Posting it as WM_SYSCOMMAND carries out the choice as the system menu would.
            int cmd = TrackPopupMenu(GetSystemMenu(hWnd, false), 0x0100, p.X, p.Y, 0, hWnd, IntPtr.Zero);
            if (cmd != 0) PostMessage(hWnd, Constants.WM_SYSCOMMAND, new IntPtr(cmd), IntPtr.Zero);
        }

        /// <summary>
        /// Callback for EnumWindows; FindInstance's callback always returns true, so the
        /// enumeration runs through every window.
        /// </summary>
        private delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string name);
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SetProp(IntPtr hWnd, string name, IntPtr data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetProp(IntPtr hWnd, string name);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumProc proc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int pid);
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool revert);
        [DllImport("user32.dll")]
        private static extern int TrackPopupMenu(IntPtr menu, int flags, int x, int y, int reserved, IntPtr hWnd, IntPtr rect);
    }
}
