using System;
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
        private readonly string dir = Path.Combine(Path.GetTempPath(), "optimizer-" + Guid.NewGuid().ToString("N"));
        private readonly MainForm form;

        public MainFormTests()
        {
            Directory.CreateDirectory(this.dir);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            this.form = new MainForm();
            this.form.Show();
        }

        public void Dispose()
        {
            this.form.Dispose();
            Directory.Delete(this.dir, true);
        }

        private T Get<T>(string name)
        {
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
                throw ex.InnerException;
            }
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(this.dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private void Drop(params string[] paths)
        {
            this.Call("listView1_DragDrop", this.form, new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
        }

        [Fact]
        public void WindowOpensAndMainExitsUnderZhTw()
        {
            Assert.True(this.form.Visible);
            Assert.Equal("FLAC Optimizer 2", this.form.Text);
            Assert.NotNull(this.Get<Button>("optimize").Image);
            Assert.NotNull(this.Get<Button>("Reset").Image);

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
    }
}
