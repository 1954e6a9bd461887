/*
 * These tests drive a shown MainForm the way its events would, by reading its private fields and
 * invoking its private handlers through reflection. xUnit builds a new instance for each test, so
 * each test gets a fresh temp folder and form, and Dispose removes both. Drop feeds paths to the
 * drag-drop handler. Encode makes real FLAC files by running the flac command, which must be on
 * the PATH. ClickOptimize starts a run and pumps messages until the form drops the wait cursor.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FLAC_Optimizer.Tests
{
    /// <summary>
    /// Drives MainForm's private handlers as its events would, on a shown form.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format makes the folder name unique, so concurrently running tests never
        /// share files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "optimizer-" + Guid.NewGuid().ToString("N"));
        private readonly MainForm form;

        public MainFormTests()
        {
            Directory.CreateDirectory(this.dir);
            // This is installed before the form exists so that work the handlers post back to the
            // UI thread runs here when ClickOptimize pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            this.form = new MainForm();
            // Showing the form creates its handle, which the Visible assertion and control updates
            // in the handlers rely on.
            this.form.Show();
        }

        public void Dispose()
        {
            this.form.Dispose();
            Directory.Delete(this.dir, true);
        }

        private T Get<T>(string name)
        {
            // An unknown name makes GetField return null, so a renamed field shows up as a
            // NullReferenceException rather than a failed assertion.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.form);
        }

        private object Call(string name, params object[] args)
        {
            try
            {
                return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this.form, args);
            }
            catch (TargetInvocationException ex)
            {
                // Unwrapping lets assertions such as ThrowsAny see the handler's own exception
                // instead of the reflection wrapper.
                throw ex.InnerException;
            }
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(this.dir, name);
            // Names such as "sub/y.flac" need their subfolder created first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private void Drop(params string[] paths)
        {
            // With no paths the FileDrop data is an empty array, which ClickOptimize uses to check
            // that a drop during a run adds nothing.
            this.Call("listView1_DragDrop", this.form, new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
        }

        // A 16-bit mono tone with a little noise, encoded by Debian's flac with the given options.
        private string Encode(string name, string options)
        {
            string wav = Path.Combine(this.dir, name + ".wav");
            // A fixed seed makes the noise, and so the encoded sizes, the same on every run.
            Random random = new Random(1);
            using (BinaryWriter writer = new BinaryWriter(File.Create(wav)))
            {
                // Two seconds at 44100 Hz mono is 88200 samples, or 176400 data bytes, so the RIFF
                // size field is 36 + 176400 = 176436.
                int samples = 44100 * 2;
                writer.Write(new[] { 'R', 'I', 'F', 'F' });
                writer.Write(36 + samples * 2);
                writer.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
                // The fmt chunk holds 16 bytes: PCM format 1, one channel, 44100 Hz, 88200 bytes
                // per second, 2-byte blocks and 16-bit samples.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(44100);
                writer.Write(44100 * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(new[] { 'd', 'a', 't', 'a' });
                writer.Write(samples * 2);
                for (int i = 0; i < samples; i++)
                    writer.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 44100) + random.Next(-300, 300)));
            }
            string flac = Path.Combine(this.dir, name);
            // Waiting for exit ensures the file exists before it is read. The exit code is not
            // checked, so a failed encode shows up later as a missing file.
            Process.Start(new ProcessStartInfo("flac", "-s " + options + " \"" + wav + "\" -o \"" + flac + "\"") { UseShellExecute = false }).WaitForExit();
            File.Delete(wav);
            return flac;
        }

        private void ClickOptimize()
        {
            Button optimize = this.Get<Button>("optimize");
            Button reset = this.Get<Button>("Reset");
            this.Call("optimize_Click", this.form, EventArgs.Empty);
            // While the run uses the rows, neither a drop nor reset may start another run or clear them.
            this.Drop();
            // This is sampled right after the click, while the run is still in progress.
            bool enabledDuringRun = optimize.Enabled || reset.Enabled;
            Stopwatch watch = Stopwatch.StartNew();
            // If the run has already finished, the wait cursor is off and the loop ends at once.
            // The one-minute bound keeps a stuck run from hanging the test.
            while (Application.UseWaitCursor && watch.Elapsed < TimeSpan.FromMinutes(1))
                Application.DoEvents();
            Assert.False(enabledDuringRun);
            Assert.True(optimize.Enabled && reset.Enabled);
        }

        [Fact]
        public void WindowOpensAndMainExitsUnderZhTw()
        {
            Assert.True(this.form.Visible);
            Assert.Equal("FLAC Optimizer 2", this.form.Text);
            Assert.NotNull(this.Get<Button>("optimize").Image);
            Assert.NotNull(this.Get<Button>("Reset").Image);

            // A background STA thread runs the program's entry point under the zh-TW culture.
            // Because it is a background thread, a Main that never returns cannot keep the test
            // process alive.
            Thread thread = new Thread(() =>
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-TW");
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(10000));
        }

        [Fact]
        public void DropAddsEachFlacFileOnce()
        {
            // The path is dropped twice alongside a .txt file, but only one row may result. Column
            // 1 shows the 3-byte size and column 5 the full path.
            string flac = this.Write("a.flac", "abc");
            this.Drop(flac, this.Write("notes.txt", "x"), flac);
            ListView list = this.Get<ListView>("listView1");
            Assert.Single(list.Items);
            Assert.Equal("a.flac", list.Items[0].SubItems[0].Text);
            Assert.Equal("3", list.Items[0].SubItems[1].Text);
            Assert.Equal(flac, list.Items[0].SubItems[5].Text);
            Assert.Equal("1 Items", this.Get<Label>("label3").Text);
            Assert.True(this.Get<Button>("optimize").Enabled);
        }

        [Fact]
        public void PlusAddsFlacFilesOfFolderAndSubfolders()
        {
            this.Write("x.flac", "x");
            this.Write(Path.Combine("sub", "y.flac"), "y");
            this.Write("z.txt", "z");
            this.Get<FolderBrowserDialog>("folderBrowserDialog1").SelectedPath = this.dir;
            // A Forms timer ticks on the UI thread even while the handler's modal loop runs, so it
            // can close the first other open form with OK.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Tick += (s, e) =>
            {
                foreach (Form open in Application.OpenForms)
                {
                    if (open != this.form)
                    {
                        timer.Stop();
                        open.DialogResult = DialogResult.OK;
                        break;
                    }
                }
            };
            timer.Start();
            this.Call("opd_src_Click", this.form, EventArgs.Empty);
            // Only x.flac and sub/y.flac count; z.txt is skipped.
            Assert.Equal(2, this.Get<ListView>("listView1").Items.Count);
            Assert.Equal("2 Items", this.Get<Label>("label3").Text);
        }

        [Fact]
        public void ResetClearsList()
        {
            this.Drop(this.Write("a.flac", "a"));
            this.Call("Reset_Click", this.form, EventArgs.Empty);
            Assert.Empty(this.Get<ListView>("listView1").Items);
            Assert.Equal("Ready", this.Get<Label>("label3").Text);
            Assert.True(this.Get<Label>("label2").Visible);
            Assert.False(this.Get<Button>("optimize").Enabled);
        }

        [Fact]
        public void OptimizeReplacesOnlySmallerFiles()
        {
            // Each file gets a different encoding strength. A level 0 encode leaves room to
            // shrink. A level 8 encode without padding is expected to be left byte for byte. The
            // exhaustive -e -p search would come out larger if re-encoded, so it must be kept and
            // its row shown in red.
            string shrinks = this.Encode("shrinks.flac", "-0");
            string optimal = this.Encode("optimal.flac", "-8 --no-padding");
            string larger = this.Encode("larger.flac", "-8 -e -p --no-padding");
            long before = new FileInfo(shrinks).Length;
            byte[] optimalBytes = File.ReadAllBytes(optimal);
            byte[] largerBytes = File.ReadAllBytes(larger);
            this.Drop(shrinks, optimal, larger);
            this.ClickOptimize();

            ListView list = this.Get<ListView>("listView1");
            long after = new FileInfo(shrinks).Length;
            Assert.True(after < before);
            Assert.Equal(after.ToString(), list.Items[0].SubItems[2].Text);
            Assert.Equal((before - after).ToString(), list.Items[0].SubItems[3].Text);
            Assert.Equal(((before - after) * 100.0 / before).ToString("0.00") + "％ decreased", list.Items[0].SubItems[4].Text);
            Assert.Equal(optimalBytes, File.ReadAllBytes(optimal));
            Assert.Equal("最適化済み", list.Items[1].SubItems[4].Text);
            Assert.Equal(largerBytes, File.ReadAllBytes(larger));
            Assert.Equal("エラー", list.Items[2].SubItems[4].Text);
            Assert.Equal(Color.Red, list.Items[2].BackColor);
            // The average divides the bytes saved by the original size of all three files. For
            // example, 10000 bytes saved out of 500000 gives "2.00".
            double average = (before - after) * 100.0 / (before + optimalBytes.Length + largerBytes.Length);
            Assert.Equal("Optimized AVG  " + average.ToString("0.00") + "％", this.Get<Label>("label3").Text);
            // The saving is shown in units of 1024 bytes with up to two decimals.
            Assert.Equal(((before - after) / 1024.0).ToString("0.##") + " KB を減少した", this.Get<Label>("label1").Text);

            // After the first run the file is already re-encoded, so the second run is expected to
            // report 0 bytes saved.
            this.ClickOptimize();
            Assert.Equal("0", list.Items[0].SubItems[3].Text);
        }

        [Fact]
        public void OptimizeKeepsFileThatIsNotFlacOrHasUpperCaseExtension()
        {
            string bad = this.Write("bad.flac", "not flac");
            // The content is not FLAC, so Optimize must throw and leave the file untouched, with
            // no temp file left beside it.
            Assert.ThrowsAny<Exception>(() => this.Call("Optimize", bad, 8L, 0));
            Assert.Equal("not flac", File.ReadAllText(bad));
            Assert.Equal(new[] { bad }, Directory.GetFiles(this.dir));

            // Windows' folder search also finds ".FLAC"; its temp file must not be the file itself.
            string upper = this.Encode("optimal.FLAC", "-8 --no-padding");
            byte[] bytes = File.ReadAllBytes(upper);
            // The file's length is passed as the size argument.
            this.Call("Optimize", upper, (long)bytes.Length, 1);
            Assert.Equal(bytes, File.ReadAllBytes(upper));
        }
    }
}
