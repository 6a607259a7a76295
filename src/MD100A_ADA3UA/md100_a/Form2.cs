/*
 * Runs a firmware update from a fixed-size dialog by launching avrosp.exe with a user-chosen Intel
 * HEX file and showing its progress in a read-only log. Clicking Start starts the process and a
 * background thread. Every 200 ms that thread posts progress_show to the UI thread, which adds a
 * star while the process runs. Once the process has exited and its captured output is complete,
 * progress_show writes stdout and then stderr to the log and interrupts the thread, which ends the
 * polling.
 */
namespace ADA3UA
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    public class Form2 : Form
    {
        public StreamWriter sw;
        /// <summary>
        /// sr and err read in-memory copies of the process's stdout and stderr, not the pipes
        /// themselves, and are only read after proc_output has completed.
        /// </summary>
        public StreamReader sr;
        public StreamReader err;
        public Thread progress_thread;
        public Thread proc_thread;
        public Process proc;
        /// <summary>
        /// Completes once both pipe copies have finished and both memory streams have been rewound
        /// to position 0.
        /// </summary>
        public Task proc_output;
        private OpenFileDialog openFileDialog_prog;
        public string programmer_info;
        private RichTextBox programmer_log;
        private Button button_Zamknij;
        private Button button_Start_aktualizacja;
        private Container components;

        public Form2()
        {
            // If InitializeComponent throws, initialized stays false and the finally block
            // disposes the half-built form before the exception propagates.
            bool initialized = false;
            try
            {
                this.InitializeComponent();
                this.programmer_log.Text = "";
                this.programmer_log.Text = "Aktualizacja oprogramowania wewnętrznego urządzenia." + 
                    "\r\rWyłącz zasilanie urządzenia, po czym wcisnij i przytrzymaj klawisz ENTER na panelu wskaźnika (skrajny przycisk z prawej)" +
                    "i ponownie włącz zasilanie urządzenia.Trzymaj wcisniety klawisz do czasu aż napis Update na wyświetlaczu nie zacznie migać (około 3 sek.), po czym puść klawisz" +
                    "\rUżyj klawisza Start i wybierz odpowiedni plik HEX." +
                    "\rPodczas programowania  nie odłączaj od urządzenia zasilania i przewodu do komunikacji z komputerem." +
                    "\rPo zaprogramowaniu urządzenia pojawi się raport." +
                    "\rNowe wersje oprogramowania: www.vendor.example\r\r";
                initialized = true;
            }
            finally
            {
                if (!initialized)
                {
                    base.Dispose(true);
                }
            }
        }

        public void progress_show()
        {
            // Both conditions are needed: the process may have exited while its output is still
            // being copied, and reading before the rewind would find the memory streams at their
            // end.
            if (this.proc.HasExited && this.proc_output.IsCompleted)
            {              
                this.programmer_log.AppendText("\r\r");

                string txt2;

                // Stdout is written in full before stderr, so the two are not interleaved in the
                // log; a 50 ms pause after each line shows the report line by line.
                if (!this.sr.EndOfStream)
                {
                    do 
                    {
                        string txt = this.sr.ReadLine();
                        this.programmer_log.AppendText(txt + "\r");
                        this.programmer_log.Refresh();
                        this.programmer_log.ScrollToCaret();
                        Thread.Sleep(50);
                    }
                    while (!this.sr.EndOfStream);
                }

                if (!this.err.EndOfStream)
                {
                    do
                    {
                        txt2 = this.err.ReadLine();
                        this.programmer_log.AppendText(txt2 + "\r");
                        this.programmer_log.Refresh();
                        this.programmer_log.ScrollToCaret();
                        Thread.Sleep(50);
                    }
                    while (!this.err.EndOfStream);
                }
                // Runs only after both streams are drained, so no later tick prints the report
                // again.
                this.programmer_thread_stop();
            }
            else
            {
                // While avrosp runs, each tick adds one star and pauses the UI thread for 200 ms.
                this.programmer_log.AppendText("*");
                this.programmer_log.Refresh();
                this.programmer_log.ScrollToCaret();
                Thread.Sleep(200);
            }
        }

        public void programmer_thread_stop()
        {
            Thread thread1 = this.progress_thread;
            if (thread1 != null)
            {
                // The polling thread spends nearly all its time in Thread.Sleep, so Interrupt
                // makes that sleep throw ThreadInterruptedException.
                thread1.Interrupt();
            }
        }

        public void programmer_thread()
        {
            MethodInvoker caller = new MethodInvoker(this.progress_show);
            try
            {
                // The loop has no exit condition; it ends only when an exception, normally the
                // interrupt from programmer_thread_stop, reaches the empty catch and the thread
                // returns.
                while (true)
                {
                    // BeginInvoke queues progress_show on the UI thread that owns the RichTextBox
                    // and returns without waiting for it.
                    this.BeginInvoke(caller);
                    Thread.Sleep(200);
                }
            }
            catch (Exception)
            {
            }
        }

        private void DisposeComponents()
        {
            if (this.components != null)
            {
                this.components.Dispose();
            }
        }

        private void InitializeComponent()
        {
            ComponentResourceManager manager = new ComponentResourceManager(typeof(Form2));
            this.programmer_log = new RichTextBox();
            this.button_Zamknij = new Button();
            this.button_Start_aktualizacja = new Button();
            this.openFileDialog_prog = new OpenFileDialog();
            this.SuspendLayout();
            this.programmer_log.BackColor = SystemColors.Window;
            this.programmer_log.Location = new Point(12, 24);
            this.programmer_log.Name = "programmer_log";
            this.programmer_log.ReadOnly = true;
            this.programmer_log.Size = new Size(437, 201);
            this.programmer_log.TabIndex = 0;
            this.programmer_log.Text = "";
            this.button_Zamknij.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 238);
            this.button_Zamknij.Image = (Image)manager.GetObject("button_Zamknij.Image");
            this.button_Zamknij.ImageAlign = ContentAlignment.MiddleRight;
            this.button_Zamknij.Location = new Point(243, 244);
            this.button_Zamknij.Name = "button_Zamknij";
            this.button_Zamknij.Size = new Size(108, 40);
            this.button_Zamknij.TabIndex = 1;
            this.button_Zamknij.Text = "Zamknij";
            this.button_Zamknij.TextAlign = ContentAlignment.MiddleLeft;
            this.button_Zamknij.UseVisualStyleBackColor = true;
            this.button_Zamknij.Click += new EventHandler(this.button_Zamknij_Click);
            this.button_Start_aktualizacja.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold, GraphicsUnit.Point, 238);
            this.button_Start_aktualizacja.Image = (Image)manager.GetObject("button_Start_aktualizacja.Image");
            this.button_Start_aktualizacja.ImageAlign = ContentAlignment.MiddleRight;
            this.button_Start_aktualizacja.Location = new Point(101, 244);
            this.button_Start_aktualizacja.Name = "button_Start_aktualizacja";
            this.button_Start_aktualizacja.Size = new Size(113, 40);
            this.button_Start_aktualizacja.TabIndex = 2;
            this.button_Start_aktualizacja.Text = "Rozpocznij";
            this.button_Start_aktualizacja.TextAlign = ContentAlignment.MiddleLeft;
            this.button_Start_aktualizacja.UseVisualStyleBackColor = true;
            this.button_Start_aktualizacja.Click += new EventHandler(this.button_Start_aktualizacja_Click);
            this.openFileDialog_prog.FileName = "openFileDialog1";
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(461, 296);
            base.Controls.Add(this.button_Start_aktualizacja);
            base.Controls.Add(this.button_Zamknij);
            base.Controls.Add(this.programmer_log);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "Form2";
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "MD100A - aktualizacja oprogramowania urządzenia";
            this.ResumeLayout(false);
        }

        private void button_Start_aktualizacja_Click(Object sender, EventArgs e)
        {
            this.proc = new Process();
            this.openFileDialog_prog.Filter = "Intel HEX File|*.hex";
            // Clearing the name first means a cancelled dialog leaves it empty, which selects the
            // else branch below.
            this.openFileDialog_prog.FileName = "";
            this.openFileDialog_prog.Title = "Wybierz nazwę pliku";
            this.openFileDialog_prog.ShowDialog();
            if (this.openFileDialog_prog.FileName != "")
            {
                ProcessStartInfo info1 = new ProcessStartInfo();
                Thread thread1 = new Thread(new ThreadStart(this.programmer_thread));
                // The HEX path is wrapped in quotes so that a path containing spaces stays a
                // single argument to avrosp.
                string arguments = "-dATmega16 -pf -vf -if\"" + this.openFileDialog_prog.FileName + 
                    "\" -e";
                info1.FileName = "avrosp.exe";
                info1.WorkingDirectory = Directory.GetCurrentDirectory();
                info1.Arguments = arguments;
                // Redirecting standard streams requires UseShellExecute to be false.
                info1.UseShellExecute = false;
                info1.RedirectStandardInput = true;
                info1.RedirectStandardError = true;
                info1.RedirectStandardOutput = true;
                info1.CreateNoWindow = true;
                this.progress_thread = thread1;
                // A background thread does not keep the application alive if the form closes while
                // polling.
                thread1.IsBackground = true;
                this.proc.StartInfo = info1;
                this.programmer_log.AppendText("Wejscie w tryb programowania......czekaj\r\r");
                this.proc.Start();
                this.progress_thread.Start();
                this.sw = this.proc.StandardInput;
                // Each reader wraps an empty MemoryStream that the async copy fills, using the
                // encoding of the matching process stream.
                this.sr = new StreamReader(new MemoryStream(), this.proc.StandardOutput.CurrentEncoding);
                this.err = new StreamReader(new MemoryStream(), this.proc.StandardError.CurrentEncoding);
                // avrosp's output is read while it runs: with a full pipe it would wait and never exit
                this.proc_output = Task.WhenAll(this.proc.StandardOutput.BaseStream.CopyToAsync(this.sr.BaseStream),
                    this.proc.StandardError.BaseStream.CopyToAsync(this.err.BaseStream))
                    .ContinueWith(t => this.sr.BaseStream.Position = this.err.BaseStream.Position = 0);
                this.sw.AutoFlush = true;
            }
            else
            {
                // This replaces the whole log, including the instructions set in the constructor.
                this.programmer_log.Text = "Nie wybrano nazwy pliku\n";
            }
        }

        private void button_Zamknij_Click(Object sender, EventArgs e)
        {
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Managed components are released only on explicit disposal; the finally block makes
            // sure the base form is disposed even if that fails.
            if (disposing)
            {
                try
                {
                    this.DisposeComponents();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
