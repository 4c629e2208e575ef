/*
 * Runs the saver only with no argument or one starting with /s, loads settings from the ini beside
 * the program, and shows one form over the virtual screen. A 15 ms timer invalidates the form, and
 * each paint has the renderer draw at the stopwatch's elapsed seconds. A key, a click or enough
 * mouse travel closes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace HoppySaver
{
    internal static class Program
    {
        // Windows runs a screensaver with /s, previews it with /p HWND and configures it with /c
        [STAThread]
        public static void Main(string[] args)
        {
            // Preview (/p) and configure (/c) runs exit here with nothing shown.
            if (args.Length > 0 && !args[0].StartsWith("/s", StringComparison.OrdinalIgnoreCase)) return;
            Settings st = Settings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HoppySaver.ini"));
            Application.Run(new SaverForm(st));
        }
    }

    // ---- the saver window: borderless over all screens, closed by a key, a click or a real mouse move ----
    internal class SaverForm : Form
    {
        readonly Settings st;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Timer timer = new Timer();
        public Renderer Renderer;
        Point? mouseFrom;

        public SaverForm(Settings st)
        {
            this.st = st;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = SystemInformation.VirtualScreen;
            TopMost = true;
            // Background erasing is skipped, so the renderer paints the whole window each frame.
            SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            timer.Interval = 15;
            timer.Tick += delegate { Invalidate(); };
            timer.Start();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Renderer = new Renderer(this, st);
        }
        protected override void OnPaint(PaintEventArgs e) { Renderer.Draw(clock.Elapsed.TotalSeconds); }
        protected override void OnKeyDown(KeyEventArgs e) { Close(); }
        protected override void OnMouseDown(MouseEventArgs e) { Close(); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The first move only records a start point; later moves close once the summed X and Y
            // distance exceeds 10 pixels, so 6 right plus 5 down closes.
            if (mouseFrom == null) mouseFrom = e.Location;
            else if (Math.Abs(e.X - mouseFrom.Value.X) + Math.Abs(e.Y - mouseFrom.Value.Y) > 10) Close();
        }
    }
}
