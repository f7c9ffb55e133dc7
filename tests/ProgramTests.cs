/*
 * Runs the built program as a child process with argument lists and checks what it writes to
 * standard output, plus its exit code where that is asserted. The print tests write a two-colour
 * BMP, send it through the program to the queue and poll `lpstat` until the job has landed in the
 * queue's file. They then rasterise that file with Ghostscript and sample pixels to check how the
 * image was placed. The config test finds the print dialog with xdotool and cancels it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DeepSnapPrinter.Tests
{
    // Each test runs the built program under mono with arguments, as its caller does. The print tests
    // need the stand-in queue of stubs/printer, the config test a display (xvfb-run) and xdotool.
    // The tests of one class run one at a time, so each print owns the stand-in's file while it reads it.
    public class ProgramTests
    {
        /// <summary>
        /// The queue name is passed to the program and also used to find its PPD and poll its jobs.
        /// </summary>
        const string Queue = "StandIn", QueueFile = "/tmp/standin-printer.ps";
        /// <summary>
        /// At 30 dpi the rasterised page stays small; colours use the same 0xRRGGBB packing that
        /// Print returns.
        /// </summary>
        const int Dpi = 30, Red = 0xFF0000, Blue = 0x0000FF, White = 0xFFFFFF;
        static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "DeepSnapPrinter.exe");
        /// <summary>
        /// Being an instance field, each test gets its own temporary folder, which also serves as
        /// the program's profile folder in Run.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("deepsnap-").FullName;

        static Process Start(string? profileDir, params string[] command)
        {
            // Only standard output is captured, and the tests assert on nothing else.
            var info = new ProcessStartInfo(command[0]) { RedirectStandardOutput = true };
            foreach (string arg in command[1..]) info.ArgumentList.Add(arg);
            // Tool passes null, so external tools are started without this variable being set.
            if (profileDir != null) info.Environment["AIDEEPSNAP_PRINTER_PROFILE_DIR"] = profileDir;
            return Process.Start(info)!;
        }

        static (string Output, int Code) Exec(string? profileDir, params string[] command)
        {
            using Process p = Start(profileDir, command);
            // Standard output is read to the end before waiting for exit, so a child that fills
            // the pipe cannot block forever.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (output, p.ExitCode);
        }

        (string Output, int Code) Run(params string[] args) => Exec(dir, ["mono", Exe, .. args]);

        static string Tool(params string[] command) => Exec(null, command).Output.Trim();

        // A 24-bit BMP, its left half one colour and its right half another.
        string Image(int width, int height, int left, int right)
        {
            // BMP rows are padded to a multiple of 4 bytes, so a width of 5 needs 15 bytes,
            // rounded up to 16.
            int stride = (width * 3 + 3) & ~3;
            var bmp = new byte[54 + stride * height];
            // These fields are the signature, file size, pixel offset 54, info header size 40,
            // width, height, 1 plane and 24 bits per pixel.
            bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
            BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
            BitConverter.GetBytes(54).CopyTo(bmp, 10);
            BitConverter.GetBytes(40).CopyTo(bmp, 14);
            BitConverter.GetBytes(width).CopyTo(bmp, 18);
            BitConverter.GetBytes(height).CopyTo(bmp, 22);
            bmp[26] = 1; bmp[28] = 24;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int colour = x < width / 2 ? left : right, i = 54 + y * stride + x * 3;
                    // Each pixel is stored in blue, green, red byte order.
                    bmp[i] = (byte)colour; bmp[i + 1] = (byte)(colour >> 8); bmp[i + 2] = (byte)(colour >> 16);
                }
            // Every call writes the same file name, replacing the previous image.
            string path = Path.Combine(dir, "image.bmp");
            File.WriteAllBytes(path, bmp);
            return path;
        }

        // Prints through the program, waits until CUPS has written the job, and returns the page's
        // pixels as 0xRRGGBB, rendered by Ghostscript at Dpi.
        int[,] Print(params string[] args)
        {
            // Deleting the file first keeps the wait below from mistaking an earlier job's output
            // for this one.
            File.Delete(QueueFile);
            Assert.Equal("SUCESSO\n", Run(["print", "profile", Queue, .. args]).Output);
            // Polls every 100 ms for up to 30 s until the queue is empty and the file exists, then
            // carries on either way.
            for (int i = 0; i < 300 && (Tool("lpstat", "-o", Queue) != "" || !File.Exists(QueueFile)); i++) Thread.Sleep(100);
            string ppm = Path.Combine(dir, "page.ppm");
            Tool("gs", "-q", "-dSAFER", "-dBATCH", "-dNOPAUSE", "-sDEVICE=ppmraw", "-r" + Dpi, "-o", ppm, QueueFile);
            byte[] data = File.ReadAllBytes(ppm);
            string header = System.Text.Encoding.ASCII.GetString(data, 0, 100);
            // The header may carry comment lines and must declare maxval 255; the match length is
            // where the RGB bytes start.
            Match m = Regex.Match(header, @"^P6\s+(?:#.*\n)*(\d+)\s+(\d+)\s+255\s");
            int width = int.Parse(m.Groups[1].Value), height = int.Parse(m.Groups[2].Value), at = m.Length;
            var page = new int[width, height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++, at += 3)
                    page[x, y] = data[at] << 16 | data[at + 1] << 8 | data[at + 2];
            return page;
        }

        [Fact]
        public void NothingIsPrintedForTooFewArgumentsAnUnknownActionOrPrintWithoutAnImage()
        {
            // Each rejected call must print nothing and exit with code 0.
            Assert.Equal(("", 0), Run("print", "profile"));
            Assert.Equal(("", 0), Run("scan", "profile", Queue));
            Assert.Equal(("", 0), Run("print", "profile", Queue));
        }

        [Fact]
        public void PrintTurnsALandscapeImageToThePortraitPageAndCoversIt()
        {
            int[,] page = Print(Image(300, 250, Red, Blue));
            // w and h are the last column and row indices.
            int w = page.GetLength(0) - 1, h = page.GetLength(1) - 1;
            Assert.True(h > w);
            // A 300×250 image on a portrait page puts its red left half at the top; sampling the
            // corners checks it reaches the edges.
            Assert.Equal([Red, Red, Red], new[] { page[0, 0], page[w / 2, h / 4], page[w, 0] });
            Assert.Equal([Blue, Blue, Blue], new[] { page[0, h], page[w / 2, h * 3 / 4], page[w, h] });
        }

        [Fact]
        public void ZoomUnder80IsRaisedTo80OffsetPast20mmIsHeldAt20mmAndUnparsedOffsetStaysAt0()
        {
            // An image of the page's proportions, which the queue's default paper size gives.
            string ppd = File.ReadAllText($"/etc/cups/ppd/{Queue}.ppd");
            string size = Regex.Match(ppd, @"\*DefaultPageSize: *(\w+)").Groups[1].Value;
            // PaperDimension gives width and height in points, so an image of those pixel sizes
            // has the page's proportions.
            Match paper = Regex.Match(ppd, $@"\*PaperDimension {size}[/:][^""]*""([\d.]+) ([\d.]+)""");
            int[,] page = Print(Image((int)float.Parse(paper.Groups[1].Value), (int)float.Parse(paper.Groups[2].Value), Red, Red),
                "30", "1,5", "35");
            int w = page.GetLength(0), h = page.GetLength(1);
            int left = 0, right = w - 1, top = 0, bottom = h - 1;
            while (page[left, h / 2] == White) left++;
            while (page[right, h / 2] == White) right--;
            while (page[w / 2, top] == White) top++;
            while (page[w / 2, bottom] == White) bottom--;
            // 20 mm at 30 dpi is about 23.6 pixels.
            double mm20 = 20 / 25.4 * Dpi;
            // At 80 % the image leaves 10 % of the page on each side, checked within ±2 pixels.
            Assert.InRange(left, w * 0.1 - 2, w * 0.1 + 2);
            Assert.InRange(w - 1 - right, w * 0.1 - 2, w * 0.1 + 2);
            // The downward shift adds 20 mm to the top margin and takes it from the bottom margin.
            Assert.InRange(top, h * 0.1 + mm20 - 2, h * 0.1 + mm20 + 2);
            Assert.InRange(h - 1 - bottom, h * 0.1 - mm20 - 2, h * 0.1 - mm20 + 2);
        }

        [Fact]
        public void PrintOfAMissingImageReportsTheError()
        {
            Assert.StartsWith("ERRO: ", Run("print", "profile", Queue, Path.Combine(dir, "missing.png")).Output);
        }

        [Fact]
        public void ConfigCancelledInThePrintDialogCreatesTheProfileFolderAndSavesNothing()
        {
            string profiles = Path.Combine(dir, "profiles");
            using Process p = Start(profiles, "mono", Exe, "config", "profile", Queue);
            // Waits up to 60 s for a window named exactly "Print" and takes the first matching id.
            string window = Tool("timeout", "60", "xdotool", "search", "--sync", "--name", "^Print$").Split('\n')[0];
            Tool("xdotool", "key", "--window", window, "Escape");
            Assert.Equal("CANCELADO\n", p.StandardOutput.ReadToEnd());
            // GetFileSystemEntries throws if the folder does not exist, so this checks both that
            // it was created and that it is empty.
            Assert.Empty(Directory.GetFileSystemEntries(profiles));
        }
    }
}
