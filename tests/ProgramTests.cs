/*
 * These tests run the program's own entry point once, on a background thread with console output
 * captured, and wait until it logs a successful connection. They then publish JSON readings with
 * the mosquitto_pub tool. Each test makes its macno from a new GUID, so rows and image folders
 * left from earlier runs can't match. It polls through Until until the expected bitmap appears,
 * then checks the SQLite row and the image sizes. All tests share the static log, the running
 * program and its base directory, and the static constructor runs before any test uses them.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace MQTT_Client.Tests
{
    // Runs the program's own Main against the mosquitto broker on 127.0.0.1 and publishes readings to it.
    public class ProgramTests
    {
        static readonly StringWriter log = new StringWriter();
        /// <summary>
        /// The program writes from its own threads, so its output goes through this synchronized
        /// writer, and Log locks the same object while it reads the StringWriter.
        /// </summary>
        static readonly TextWriter syncLog = TextWriter.Synchronized(log);
        static readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;

        static ProgramTests()
        {
            Console.SetOut(syncLog);
            // The single argument is the broker host; the thread is a background thread so it
            // doesn't keep the test process alive after the tests end.
            new Thread(() => typeof(JsonTempData).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "127.0.0.1" } })) { IsBackground = true }.Start();
            Until(() => Log().Contains("Successfully connected."));
        }

        static string Log() { lock (syncLog) return log.ToString(); }

        /// <summary>
        /// Polls up to 150 times, 100 ms apart, for about 15 seconds, and fails the test if done
        /// never returns true.
        /// </summary>
        static void Until(Func<bool> done)
        {
            for (int i = 0; i < 150; i++)
            {
                // Exceptions count as not done yet, for example when the image folder or file
                // doesn't exist yet or Single finds no match.
                try { if (done()) return; } catch (Exception) { }
                Thread.Sleep(100);
            }
            Assert.Fail("timed out");
        }

        static void Publish(string json)
        {
            // An empty payload is sent with -n as a zero-length message; any other payload goes
            // with -s, which reads it from standard input, written below.
            var p = Process.Start(new ProcessStartInfo("mosquitto_pub", "-h 127.0.0.1 -t IR/Temp/x " + (json == "" ? "-n" : "-s")) { RedirectStandardInput = true });
            p.StandardInput.Write(json);
            p.StandardInput.Close();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        // tenths of a degree, as a sensor sends them
        static int[] Tenths(int count) => Enumerable.Range(0, count).Select(i => 200 + i % 37 * 3).ToArray();

        static string Reading(string macno, string model, int count, string shift = null, string image = null) =>
            JsonConvert.SerializeObject(new JsonTempData { macno = macno, model = model, irdata = string.Join(",", Tenths(count)), shift = shift, image = image });

        /// <summary>
        /// Gives the expected stored text: each tenth over ten with one decimal, for example i = 1
        /// gives 203, stored as "20.3".
        /// </summary>
        static string Degrees(int count) => string.Join(",", Tenths(count).Select(t => (t / 10.0).ToString("F1")));

        static string Row(string macno)
        {
            using (var con = new SQLiteConnection("Data Source=irdata_lannotra.db;"))
            {
                con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT irdata FROM unidata WHERE macno = $macno;";
                cmd.Parameters.AddWithValue("$macno", macno);
                return (string)cmd.ExecuteScalar();
            }
        }

        static Size ImageSize(string file) { using (var bmp = new Bitmap(file)) return bmp.Size; }

        /// <summary>
        /// Picks the one bitmap whose name is 14 characters plus the suffix, so the plain image
        /// isn't confused with the _merge or _crop file; Single throws on none or several, and
        /// Until retries.
        /// </summary>
        static string Image(string macno, string suffix) =>
            Directory.GetFiles(Path.Combine(baseDir, "ThermalImg", macno)).Single(f => Path.GetFileNameWithoutExtension(f).Length == 14 + suffix.Length && f.EndsWith(suffix + ".bmp"));

        [Fact]
        public void Reading812IsStoredAndDrawn()
        {
            string macno = "t812-" + Guid.NewGuid().ToString("N");
            Publish(Reading(macno, "iSN-812", 32 * 24));

            // A 32 × 24 reading from model iSN-812 is expected to give a 240 × 320 image.
            Until(() => ImageSize(Image(macno, "")) == new Size(240, 320));
            Assert.Equal(Degrees(32 * 24), Row(macno));
            Assert.Contains("Successfully connected.", Log());
        }

        [Theory]
        [InlineData("-90,20", 0, 20, 220, 230)]
        [InlineData("30,-10", 110, 0, 230, 210)]
        [InlineData("-40,0", 40, 0, 240, 240)]
        public void Reading811IsCroppedByShiftAndMerged(string shift, int col, int row, int cropWidth, int cropHeight)
        {
            string macno = "t811-" + Guid.NewGuid().ToString("N");
            // Red is x / 2 and green is y, so a pixel's colour shows where it came from in the
            // camera frame.
            var camera = new Bitmap(320, 240);
            for (int x = 0; x < 320; x++)
                for (int y = 0; y < 240; y++)
                    camera.SetPixel(x, y, Color.FromArgb(x / 2, y, 0));
            var png = new MemoryStream();
            camera.Save(png, ImageFormat.Png);
            Publish(Reading(macno, "iSN-811", 8 * 8, shift, Convert.ToBase64String(png.ToArray())));

            Until(() => ImageSize(Image(macno, "_merge")) == new Size(cropWidth, cropHeight));
            Assert.Equal(Degrees(8 * 8), Row(macno));
            Assert.Equal(new Size(240, 240), ImageSize(Image(macno, "")));
            using (var crop = new Bitmap(Image(macno, "_crop")))
            {
                // turned a quarter clockwise: the field's pixel (10, 10) lies at (width - 11, 10)
                Assert.Equal(new Size(cropWidth, cropHeight), crop.Size);
                var pixel = crop.GetPixel(cropWidth - 11, 10);
                // The crop should start at camera column col and row row, so field pixel (10, 10)
                // has red about (col + 10) / 2 and green about row + 10. For "-90,20", that is red
                // 5 and green 29 to 31; a tolerance of one is allowed.
                Assert.InRange(pixel.R, (col + 10) / 2 - 1, (col + 10) / 2 + 1);
                Assert.InRange(pixel.G, row + 9, row + 11);
            }
        }

        [Fact]
        public void RefusedReadingsStoreNothing()
        {
            string id = Guid.NewGuid().ToString("N");
            // An empty payload, a model not accepted by the program, and a macno that climbs out
            // of the image folder should all be refused.
            Publish("");
            Publish(Reading("n" + id, "XYZ-812", 32 * 24));
            Publish(Reading("../o" + id, "iSN-812", 32 * 24));
            // readings are handled one at a time, so once this one is stored the ones above are done
            Publish(Reading("v" + id, "iSN-812", 32 * 24));
            Until(() => ImageSize(Image("v" + id, "")) == new Size(240, 320));

            Assert.Null(Row("n" + id));
            Assert.Null(Row("../o" + id));
            Assert.False(Directory.Exists(Path.Combine(baseDir, "ThermalImg", "n" + id)));
            // With "../o" the macno would point outside ThermalImg to baseDir/o…, so the test
            // checks that nothing was created there.
            Assert.False(Directory.Exists(Path.Combine(baseDir, "o" + id)));
            Assert.Contains("Invalid macno: ../o" + id, Log());
        }
    }
}
