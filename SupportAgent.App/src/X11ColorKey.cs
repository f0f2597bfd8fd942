using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SupportAgent.App
{
    /// <summary>
    /// Mono's X11 windows ignore a form's TransparencyKey, so the share's red frame would be an
    /// opaque magenta sheet over the whole screen, taking every click. On X this gives such a
    /// form the shape of its painted pixels that are not the key colour, for sight and for
    /// clicks alike, which is how a colour-keyed window behaves on Windows. On Windows nothing
    /// is done: WinForms keys the window itself.
    /// </summary>
    internal static class X11ColorKey
    {
        private const int ShapeBounding = 0, ShapeInput = 2, ShapeSet = 0, Unsorted = 0;
        private static readonly object Sync = new object();
        private static readonly HashSet<Form> Followed = new HashSet<Form>();
        private static IntPtr _display;

        public static bool Needed => Environment.OSVersion.Platform == PlatformID.Unix;

        /// <summary>Keeps every open form that has a transparency key shaped to what it paints,
        /// from now until it closes.</summary>
        public static void FollowKeyedForms()
        {
            if (!Needed) return;
            var keyed = new List<Form>();
            try
            {
                FormCollection forms = Application.OpenForms;
                for (int i = 0; i < forms.Count; i++)
                    if (!forms[i].TransparencyKey.IsEmpty) keyed.Add(forms[i]);
            }
            catch (Exception) { }
            foreach (Form form in keyed)
            {
                lock (Sync) { if (!Followed.Add(form)) continue; }
                // The form's own thread paints it, so the shape is made there too.
                try { form.BeginInvoke(new Action(() => Follow(form))); }
                catch (Exception) { lock (Sync) Followed.Remove(form); }
            }
        }

        private static void Follow(Form form)
        {
            bool shaping = false, queued = false;
            // After each paint, once: a paint that arrives while the shape is being made (the
            // picture below paints the form too) is already in it.
            form.Paint += delegate
            {
                if (shaping || queued) return;
                queued = true;
                form.BeginInvoke(new Action(() =>
                {
                    queued = false;
                    shaping = true;
                    try { Shape(form); }
                    finally { shaping = false; }
                }));
            };
            form.FormClosed += delegate { lock (Sync) Followed.Remove(form); };
            shaping = true;
            try { Shape(form); }
            finally { shaping = false; }
        }

        private static void Shape(Form form)
        {
            if (form.IsDisposed || form.Width <= 0 || form.Height <= 0) return;
            var runs = new List<XRectangle>();
            using (var picture = new Bitmap(form.Width, form.Height, PixelFormat.Format32bppArgb))
            {
                form.DrawToBitmap(picture, new Rectangle(Point.Empty, form.Size));
                int key = Color.FromArgb(255, form.TransparencyKey).ToArgb();
                BitmapData data = picture.LockBits(new Rectangle(Point.Empty, picture.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    var row = new int[picture.Width];
                    for (int y = 0; y < picture.Height; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                        for (int x = 0; x < row.Length;)
                        {
                            while (x < row.Length && row[x] == key) x++;
                            int start = x;
                            while (x < row.Length && row[x] != key) x++;
                            if (x > start) runs.Add(new XRectangle { X = (short)start, Y = (short)y, Width = (ushort)(x - start), Height = 1 });
                        }
                    }
                }
                finally { picture.UnlockBits(data); }
            }
            lock (Sync)
            {
                if (_display == IntPtr.Zero) _display = XOpenDisplay(IntPtr.Zero);
                if (_display == IntPtr.Zero) return;
                IntPtr window = TopLevel(form.Handle);
                XRectangle[] shape = runs.ToArray();
                XShapeCombineRectangles(_display, window, ShapeBounding, 0, 0, shape, shape.Length, ShapeSet, Unsorted);
                XShapeCombineRectangles(_display, window, ShapeInput, 0, 0, shape, shape.Length, ShapeSet, Unsorted);
                XFlush(_display);
            }
        }

        // Mono draws a form in a client window inside the frame window that is the root's child;
        // the shape belongs on that outer one.
        private static IntPtr TopLevel(IntPtr window)
        {
            while (true)
            {
                IntPtr root, parent, children;
                int count;
                if (XQueryTree(_display, window, out root, out parent, out children, out count) == 0) return window;
                if (children != IntPtr.Zero) XFree(children);
                if (parent == root || parent == IntPtr.Zero) return window;
                window = parent;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XRectangle { public short X, Y; public ushort Width, Height; }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root,
            out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);
        [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
        [DllImport("libXext.so.6")] private static extern void XShapeCombineRectangles(IntPtr display, IntPtr window, int kind,
            int x, int y, XRectangle[] rectangles, int count, int operation, int ordering);
    }
}
