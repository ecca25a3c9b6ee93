/*
 * Subclasses a child window's procedure so that left and right button messages on its caption or
 * sizing border act on the owning MainForm. Sizing and caption presses are passed to Native
 * forwarding calls while the left button is still down and QuietMode is off. Caption double-clicks
 * and right-button releases are queued on the form with BeginInvoke. Presses and double-clicks are
 * counted, and IsOutermost reports whether the procedure installed at construction is still the
 * current one.
 */
using System;
using System.Windows.Forms;

namespace MiroRel {
    // Forwards caption and sizing-border presses on a child window to the owning form.
    internal sealed class CaptionForwarder : NativeWindow {
        private readonly MainForm form;
        public CaptionForwarder(MainForm form, IntPtr child) {
            this.form = form;
            AssignHandle(child);
            // Read after AssignHandle so it records the subclassing procedure NativeWindow just
            // installed, which IsOutermost compares against.
            InstalledProc = Native.WndProcOf(child);
        }

        public IntPtr InstalledProc { get; }
        public int Presses { get; private set; }
        public int DoubleClicks { get; private set; }

        // False once anything has replaced this window's wndproc after ours.
        public bool IsOutermost {
            get { return Handle != IntPtr.Zero && Native.WndProcOf(Handle) == InstalledProc; }
        }

        protected override void WndProc(ref Message m) {
            // The hit-test code is in WParam; going through long truncates instead of throwing
            // when IntPtr is 64-bit.
            bool toCaption = (int)(long)m.WParam == Constants.HTCAPTION;
            switch (m.Msg) {
            case Constants.WM_NCLBUTTONDOWN:
                // Sizing presses are swallowed even when not forwarded, for example when the form
                // cannot resize, so the child never starts its own sizing.
                if (Native.IsSizingHit((int)(long)m.WParam)) {
                    if (!Native.QuietMode
                        && (Control.MouseButtons & MouseButtons.Left) != 0 && form.CanResize) {
                        Native.ForwardPress(form.Handle, (int)(long)m.WParam, m.LParam);
                    }
                    m.Result = IntPtr.Zero;
                    return;
                }
                if (toCaption) {
                    Presses++;
                    // Only a press on a restored window is forwarded.
                    if (!Native.QuietMode && (Control.MouseButtons & MouseButtons.Left) != 0 && form.WindowState == FormWindowState.Normal) {
                        Native.ForwardCaptionPress(form.Handle, m.LParam);
                    }
                    m.Result = IntPtr.Zero; // suppress the child's default caption handling
                    return;
                }
                break;
            case Constants.WM_NCLBUTTONDBLCLK:
                if (toCaption) {
                    DoubleClicks++;
                    if (form.Playing) form.BeginInvoke((Action)form.ToggleMaximize); // defer until after this message
                    m.Result = IntPtr.Zero;
                    return;
                }
                break;
            case Constants.WM_NCRBUTTONDOWN:
                // The right press on the caption is swallowed so that only the release acts,
                // opening the form's system menu.
                if (toCaption) { m.Result = IntPtr.Zero; return; }
                break;
            case Constants.WM_NCRBUTTONUP:
                if (toCaption) { form.BeginInvoke((Action)form.ShowSystemMenu); m.Result = IntPtr.Zero; return; }
                break;
            }
            // Messages not handled above, including non-caption hits, get default processing.
            base.WndProc(ref m);
        }
    }
}
