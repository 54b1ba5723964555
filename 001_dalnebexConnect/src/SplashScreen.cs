/*
 * Shows a splash window on its own background STA thread, which builds the form and runs a
 * separate message loop until the form closes. The constructor starts that thread, and Show wraps
 * it so a failure yields null. Close can be called from any thread. It marks the shared flag, then
 * either closes the form on its own thread or leaves the flag for the Shown handler.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace dalnebex.Connect
{
    /// <summary>Small borderless splash window with a title, a message and a marquee progress bar.</summary>
    public sealed class SplashScreen
    {
        private readonly Thread _thread;
        /// <summary>
        /// Assigned on the splash thread and read by Close on another thread; it stays null until
        /// the form exists.
        /// </summary>
        private Form? _form;
        /// <summary>
        /// Stays 0 until Close sets it to 1, so a close that comes before the form's handle exists
        /// is not lost.
        /// </summary>
        private int _closeRequested;

        private SplashScreen(string message)
        {
            _thread = new Thread(() =>
            {
                var form = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    StartPosition = FormStartPosition.CenterScreen,
                    Size = new Size(420, 110),
                    BackColor = Color.FromArgb(32, 32, 36),
                    TopMost = true,
                    ShowInTaskbar = false,
                    ControlBox = false
                };
                _form = form;

                var title = new Label
                {
                    Text = ProductInfo.SplashTitle,
                    ForeColor = Color.White,
                    Font = new Font(ProductInfo.FontFamily, 11, FontStyle.Bold),
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Top,
                    Height = 34
                };
                var label = new Label
                {
                    Text = message,
                    ForeColor = Color.Gainsboro,
                    Font = new Font(ProductInfo.FontFamily, 9),
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Top,
                    Height = 28
                };
                var bar = new ProgressBar
                {
                    Style = ProgressBarStyle.Marquee,
                    MarqueeAnimationSpeed = 30,
                    Dock = DockStyle.Bottom,
                    Height = 18
                };
                // Top-docked controls are laid out from the last added to the first, so the title,
                // added after the label, sits above it.
                form.Controls.Add(label);
                form.Controls.Add(title);
                form.Controls.Add(bar);
                form.Shown += (s, e) =>
                {
                    // Comparing 1 with 1 leaves the value unchanged and only reads it atomically.
                    if (Interlocked.CompareExchange(ref _closeRequested, 1, 1) == 1)
                        form.Close();
                };
                Application.Run(form);
            });
            // WinForms needs an STA thread for its UI; as a background thread it won't keep the
            // process alive.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
            _thread.Start();
        }

        public static SplashScreen? Show(string message)
        {
            // Callers must handle null when the thread can't be created.
            try { return new SplashScreen(message); }
            catch { return null; }
        }

        public void Close()
        {
            try
            {
                Interlocked.Exchange(ref _closeRequested, 1);
                var f = _form;
                // BeginInvoke runs Close on the form's own thread, which ends Application.Run and
                // the thread.
                if (f != null && f.IsHandleCreated)
                    f.BeginInvoke(new Action(() => f.Close()));
            }
            catch { }
        }
    }
}
