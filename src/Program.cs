/*
 * Command-line tool that stores a printer's device settings as a raw byte profile and prints one
 * image with them. Arguments are action, profile name, printer name and, for printing, image path,
 * zoom and X/Y offsets in mm. "config" opens a print dialog preloaded from the profile and writes
 * back the chosen settings. "print" applies the same profile, then draws the image to fill the
 * page, rotated to match the page orientation. Results are reported on standard output as SUCESSO,
 * CANCELADO or ERRO.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.IO;

namespace DeepSnapPrinter
{
    class Program
    {
        [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr hMem);
        [DllImport("kernel32.dll")] static extern int GlobalSize(IntPtr hMem);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Uses the environment variable folder, creating it if needed. If the variable is unset or
        /// empty, or creating the folder throws, it falls back to the application's base directory.
        /// </summary>
        private static string ResolverPastaPerfis()
        {
            string dir = Environment.GetEnvironmentVariable("AIDEEPSNAP_PRINTER_PROFILE_DIR");
            if (!string.IsNullOrEmpty(dir))
            {
                try { if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); } return dir; }
                catch { }
            }
            return AppContext.BaseDirectory;
        }

        [STAThread]
        static void Main(string[] args)
        {
            // With fewer than three arguments it exits without any output.
            if (args.Length < 3) return;
            string action = args[0], profileName = args[1], printerName = args[2];
            string profilePath = Path.Combine(ResolverPastaPerfis(), profileName + ".dat");

            if (action == "config")
            {
                PrintDialog pd = new PrintDialog();
                pd.PrinterSettings = new PrinterSettings() { PrinterName = printerName };
                // Loading the saved bytes before ShowDialog makes the dialog open with the
                // previously saved settings; without a profile it opens with the printer's
                // defaults.
                if (File.Exists(profilePath))
                {
                    byte[] rawData = File.ReadAllBytes(profilePath);
                    IntPtr ptr = Marshal.AllocHGlobal(rawData.Length);
                    Marshal.Copy(rawData, 0, ptr, rawData.Length);
                    pd.PrinterSettings.SetHdevmode(ptr);
                    Marshal.FreeHGlobal(ptr);
                }

                if (pd.ShowDialog() == DialogResult.OK)
                {
                    // GetHdevmode returns a new global handle, so it is locked to copy its whole
                    // block (GlobalSize bytes) and then unlocked and freed here.
                    IntPtr hDevMode = pd.PrinterSettings.GetHdevmode();
                    IntPtr pDevMode = GlobalLock(hDevMode);
                    int size = GlobalSize(hDevMode);
                    byte[] devModeData = new byte[size];
                    Marshal.Copy(pDevMode, devModeData, 0, size);
                    GlobalUnlock(hDevMode);
                    GlobalFree(hDevMode);
                    File.WriteAllBytes(profilePath, devModeData);
                    Console.WriteLine("SUCESSO");
                }
                else { Console.WriteLine("CANCELADO"); }
            }
            else if (action == "print" && args.Length >= 4)
            {
                // A "print" action with fewer than four arguments falls through and prints
                // nothing, with no output.
                string imagePath = args[3];
                // Zoom: 5.º argumento, só se for um inteiro válido; limitado entre 80% e 150%
                int zoom = 100;
                int parsedZoom;
                // Non-numeric, zero or negative input keeps 100. The result is then clamped, so
                // "50" becomes 80 and "200" becomes 150.
                if (args.Length > 4 && int.TryParse(args[4],
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out parsedZoom) && parsedZoom > 0)
                {
                    zoom = parsedZoom;
                }
                if (zoom < 80) zoom = 80;
                if (zoom > 150) zoom = 150;

                // Offset X/Y em mm, só se forem floats válidos  entre -20 mm e +20 mm. 
                // Culture.invariante: "." como separador decimal, não vírgula
                float offXmm = 0f;
                float parsedX;
                // NaN and infinity are rejected and out-of-range values are clamped, so "-35"
                // becomes -20 and a missing argument stays 0.
                if (args.Length > 5 && float.TryParse(args[5],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out parsedX) && !float.IsNaN(parsedX) && !float.IsInfinity(parsedX))
                {
                    offXmm = parsedX;
                }
                if (offXmm < -20f) offXmm = -20f;
                if (offXmm > 20f) offXmm = 20f;
                
                float offYmm = 0f;
                float parsedY;
                if (args.Length > 6 && float.TryParse(args[6],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out parsedY) && !float.IsNaN(parsedY) && !float.IsInfinity(parsedY))
                {
                    offYmm = parsedY;
                }
                if (offYmm < -20f) offYmm = -20f;
                if (offYmm > 20f) offYmm = 20f;

                PrintDocument pd = new PrintDocument();
                pd.PrinterSettings.PrinterName = printerName;

                if (File.Exists(profilePath))
                {
                    byte[] rawData = File.ReadAllBytes(profilePath);
                    IntPtr ptr = Marshal.AllocHGlobal(rawData.Length);
                    Marshal.Copy(rawData, 0, ptr, rawData.Length);
                    pd.PrinterSettings.SetHdevmode(ptr);
                    Marshal.FreeHGlobal(ptr);
                }

                // One page is printed, since HasMorePages is never set. The image file is loaded
                // inside the handler and disposed after drawing.
                pd.PrintPage += (sender, e) =>
                {
                    Image img = Image.FromFile(imagePath);
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                    // A square image counts as portrait, so on a landscape page it is rotated.
                    bool pLand = e.PageBounds.Width > e.PageBounds.Height;
                    bool iLand = img.Width > img.Height;
                    if (pLand != iLand) img.RotateFlip(RotateFlipType.Rotate90FlipNone);

                    float pR = (float)e.PageBounds.Width / e.PageBounds.Height;
                    float iR = (float)img.Width / img.Height;

                    // The image is scaled to cover the page, and the overflow falls outside it.
                    // For example, an 850x1100 page and a 2000x3000 image give iR 0.667 < pR
                    // 0.773, so scale = 850/2000 = 0.425. That draws 850x1275, overflowing
                    // vertically.
                    float baseScale;
                    if (iR > pR)
                        baseScale = (float)e.PageBounds.Height / img.Height;
                    else
                        baseScale = (float)e.PageBounds.Width / img.Width;

                    // Zoom above 100 enlarges past full coverage; zoom below 100 can leave
                    // margins.
                    float scale = baseScale * (zoom / 100f);

                    int drawW = (int)(img.Width * scale);
                    int drawH = (int)(img.Height * scale);
                    // Centres on the page; when the drawing is larger than the page, the origin is
                    // negative (1100-1275 gives -175/2 = -87).
                    int drawX = e.PageBounds.Left + (e.PageBounds.Width - drawW) / 2;
                    int drawY = e.PageBounds.Top + (e.PageBounds.Height - drawH) / 2;

                    // The mm offset is converted with a fixed factor and truncated, so 10 mm gives
                    // 10 × 3.937 = 39.37, drawn as 39 units.
                    int offXPx = (int)(offXmm * (600f / 152.4f));
                    int offYPx = (int)(offYmm * (600f / 152.4f));
                    drawX += offXPx;
                    drawY += offYPx;

                    e.Graphics.DrawImage(img, drawX, drawY, drawW, drawH);
                    img.Dispose();
                };
                // Any exception from printing, including ones raised inside the page handler, is
                // caught and printed as an ERRO line.
                try
                {
                    pd.Print();
                    Console.WriteLine("SUCESSO");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERRO: " + ex.Message);
                }
            }
        }
    }
}
