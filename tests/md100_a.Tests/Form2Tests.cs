/*
 * Drives Form2's update flow in xUnit tests through button clicks and the programmer_log text.
 * Update answers the file dialog from a timer, clicks Start, and pumps messages until
 * progress_thread ends or 30 seconds pass. UpdateIn runs it from a fresh temporary folder holding
 * an optional avrosp.exe script made executable with chmod, so those tests need Unix.
 */
namespace ADA3UA.Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;

    public class Form2Tests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own Form2.
        /// </summary>
        private readonly Form2 form = new Form2();

        private static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        // Clicks "Rozpocznij" and answers Mono's file dialog with the file, or cancels it when file is null.
        private string Update(string file)
        {
            form.Show();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 300;
            timer.Tick += delegate
            {
                // Any open form other than Form2 is taken as the file dialog; until one appears
                // the tick does nothing and the timer keeps running.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is Form2));
                if (dialog == null) return;
                timer.Stop();
                if (file != null) All(dialog).OfType<ComboBox>().First(c => c.Text == "").Text = file;
                All(dialog).OfType<Button>().First(b => b.Text.Contains(file != null ? "Open" : "Cancel")).PerformClick();
            };
            // A WinForms timer ticks through whichever message loop is running, so it can answer
            // the dialog while the click below has not returned.
            timer.Start();
            ((Button)form.Controls["button_Start_aktualizacja"]).PerformClick();
            DateTime end = DateTime.Now.AddSeconds(30);
            // A null or finished progress_thread ends the wait at once; pumping lets updates
            // posted to the form run meanwhile.
            while (form.progress_thread != null && form.progress_thread.IsAlive && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Application.DoEvents();
            string log = form.Controls["programmer_log"].Text;
            form.Close();
            return log;
        }

        private static string Hex(string name, params string[] records)
        {
            // The path is made absolute now, so the file is still found after UpdateIn switches
            // the current directory.
            string path = Path.GetFullPath(name);
            File.WriteAllLines(path, records);
            return path;
        }

        // Runs the update from a new folder that holds the given avrosp.exe script, or none.
        private string UpdateIn(string avrosp, string file)
        {
            string folder = Directory.GetCurrentDirectory(), dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            if (avrosp != null)
            {
                string tool = Path.Combine(dir, "avrosp.exe");
                File.WriteAllText(tool, avrosp);
                Process.Start("chmod", "+x " + tool).WaitForExit();
            }
            Directory.SetCurrentDirectory(dir);
            try { return Update(file); }
            finally { Directory.SetCurrentDirectory(folder); }
        }

        [Fact]
        public void StartShowsInstructions()
        {
            form.Show();
            Assert.Equal("MD100A - aktualizacja oprogramowania urządzenia", form.Text);
            Assert.Contains("Użyj klawisza Start i wybierz odpowiedni plik HEX.", form.Controls["programmer_log"].Text);
            form.Close();
        }

        [Fact]
        public void ZamknijClosesTheDialog()
        {
            form.Show();
            ((Button)form.Controls["button_Zamknij"]).PerformClick();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void UpdateProgramsTheChosenFile()
        {
            // Checksums: 04+01+02+03+04=0x0E gives F2, and 03+10+AA+BB+CC=0x244 gives BC; 4 bytes
            // at 0x0000 and 3 at 0x0010 make 7 bytes ending at 0x0012.
            string log = Update(Hex("ok.hex", ":0400000001020304F2", ":03001000AABBCCBC", ":00000001FF"));
            Assert.Matches(@"czekaj[\r\n]*\*+[\r\n]*Device ATmega16", log);
            Assert.Contains("Programmed 7 bytes, 0x0000-0x0012", log);
            Assert.Contains("Verify OK", log);
        }

        [Fact]
        public void UpdateWithNoFileSaysSo()
        {
            Assert.Equal("Nie wybrano nazwy pliku\n", Update(null));
        }

        [Fact]
        public void UpdateShowsTheProgrammersErrors()
        {
            // The second record's checksum is one too high, so the byte sum ends in 0x01 and the
            // run stops before programming.
            string log = Update(Hex("bad.hex", ":0400000001020304F2", ":03001000AABBCCBD", ":00000001FF"));
            Assert.Contains("Line 2: wrong checksum", log);
            Assert.DoesNotContain("Programmed", log);
        }

        [Fact]
        public void UpdateTakesInOutputLargerThanThePipe()
        {
            // The script writes 100000 '#' characters; timeout ends it after 10 seconds if the
            // form stops reading and the write blocks.
            string log = UpdateIn("#!/bin/sh\ntimeout 10 sh -c \"head -c 100000 /dev/zero | tr '\\\\0' '#'\"\n", Hex("ok.hex", ":00000001FF"));
            Assert.Contains(new string('#', 100000), log);
        }

        [Fact]
        public void UpdateWithoutTheProgrammerPollsNothing()
        {
            // With no avrosp.exe the start click throws, yet progress_thread must exist and be
            // stopped; Update never reached its Close, so the test closes the form.
            Assert.Throws<Win32Exception>(() => UpdateIn(null, Hex("ok.hex", ":00000001FF")));
            Assert.False(form.progress_thread.IsAlive);
            form.Close();
        }
    }
}
