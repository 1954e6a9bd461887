/*
 * Lets the user queue FLAC files in a list, by drag and drop or by picking a folder, then
 * re-encodes each one with the external flac.exe and keeps the output only when it is smaller. A
 * run copies the list rows into flacfiles, then up to four background workers call Optimize, which
 * replaces files and updates shared counters through Interlocked calls. Results reach the UI
 * thread through Progress callbacks that fill in the row and the status bar.
 * Application.UseWaitCursor marks a run as active, and the counters and flacfiles are cleared when
 * it ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Taskbar;

namespace FLAC_Optimizer
{
    public class MainForm : Form
    {
        /// <summary>
        /// Byte totals shared by the workers and the UI: savedsize sums positive deltas, and
        /// totalorgsize sums the sizes of files that finished without an exception.
        /// </summary>
        private long savedsize;
        private long totalorgsize;
        private int count;
        /// <summary>
        /// current counts finished files and count is the number queued, shown together as
        /// "current/count".
        /// </summary>
        private int current;
        /// <summary>
        /// Scaled copies of savedsize, in 1024 steps, used only to pick a unit for the status text.
        /// </summary>
        private double gb;
        private double mb;
        private double kb;
        private string path;
        private IContainer components;
        private Button opd_src;
        private Button optimize;
        private Label label1;
        private ListView listView1;
        private Button Reset;
        private Panel panel1;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private ColumnHeader columnHeader6;
        private Label label2;
        private Label label3;
        private Timer timer1;
        private FolderBrowserDialog folderBrowserDialog1;
        private List<FlacFile> flacfiles = new List<FlacFile>();

        public MainForm()
        {
            this.InitializeComponent();
        }

        private void Form1_Resize(object sender, EventArgs e)
        {
            // A width of -2 has the ListView size the last column, the file path, to its header
            // and the remaining width.
            this.listView1.Columns[this.listView1.Columns.Count - 1].Width = -2;
        }

        private void listView1_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Slots 0, 1 and 5 fill the name, size and path columns; slots 2 to 4 stay unset
                // until a run reports a result.
                string[] items = new string[6];
                foreach (string path in (string[])e.Data.GetData(DataFormats.FileDrop))
                {
                    // The extension must equal ".flac" exactly, and a file is added only when
                    // FindItemWithText finds no row for its path.
                    if (Path.GetExtension(path) == ".flac" && this.listView1.FindItemWithText(path) == null)
                    {
                        this.label2.Visible = false;
                        items[0] = Path.GetFileName(path);
                        items[1] = new FileInfo(path).Length.ToString();
                        items[5] = path;
                        this.listView1.Items.Add(new ListViewItem(items));
                    }
                }
            }
            this.label3.Text = this.listView1.Items.Count.ToString() + " Items";
            // During a run (wait cursor on), optimize stays disabled until the run ends.
            if (this.listView1.Items.Count > 0 && !Application.UseWaitCursor)
            {
                this.optimize.Enabled = true;
            }
        }

        private void listView1_DragEnter(object sender, DragEventArgs e)
        {
            // Every drop is accepted here; DragDrop does the filtering.
            e.Effect = DragDropEffects.All;
        }

        private OptimizedResult Optimize(string flac, long orgsize, int index)
        {
            // The temp file sits beside the source, for example "C:\a\song.flac" gives
            // "C:\a\song123456789temp.flac".
            string tempfile = Path.ChangeExtension(flac, null) + "123456789temp.flac";
            Process process = new Process();
            process.StartInfo.FileName = "flac.exe";
            // -8 is flac's strongest standard preset and --no-padding leaves out reserved metadata
            // space, both shrinking the output; --verify has flac check its encoding against the
            // input.
            process.StartInfo.Arguments = "--no-padding --verify \"" + flac + "\" -8 -o \"" + tempfile + "\"";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // The redirected output is read and dropped, so the encoder never blocks on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            process.Dispose();
            // If flac wrote no temp file, reading Length throws, and the worker's catch reports
            // it.
            long length = new FileInfo(tempfile).Length;
            long delta = orgsize - length;
            string state;
            // Only a strictly smaller result replaces the original, which is deleted first because
            // File.Move does not overwrite. Example: orgsize 1000, length 950 gives delta 50 and
            // "5.00％ decreased".
            if (delta > 0L)
            {
                File.Delete(flac);
                File.Move(tempfile, flac);
                System.Threading.Interlocked.Add(ref this.savedsize, delta);
                state = (delta * 100.0 / orgsize).ToString("0.00") + "％ decreased";
            }
            else
            {
                File.Delete(tempfile);
                // An equal size gets the first status label and a larger one the second; in both
                // cases the original is kept.
                state = delta == 0L ? "最適化済み" : "エラー";
            }
            System.Threading.Interlocked.Increment(ref this.current);
            System.Threading.Interlocked.Add(ref this.totalorgsize, orgsize);
            // Sizes are returned as text because they go straight into ListView cells.
            return new OptimizedResult(index, length.ToString(), delta.ToString(), state);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Reset hides label1 and starts the timer; the first tick shows it again and stops the
            // timer.
            this.label1.Visible = true;
            this.timer1.Stop();
        }

        private void Reset_Click(object sender, EventArgs e)
        {
            // flacfiles is already emptied at the end of each run, so only the rows need clearing.
            this.listView1.Items.Clear();
            this.label3.Text = "Ready";
            this.label2.Visible = true;
            this.label1.Visible = false;
            this.label1.Text = "準備完了";
            this.timer1.Start();
            this.optimize.Enabled = false;
        }

        private void opd_src_Click(object sender, EventArgs e)
        {
            if (this.folderBrowserDialog1.ShowDialog() != DialogResult.OK)
                return;
            this.path = this.folderBrowserDialog1.SelectedPath;
            this.label2.Visible = false;
            string[] items = new string[6];
            // AllDirectories makes the search include every subfolder.
            foreach (string file in Directory.GetFiles(path, "*.flac", SearchOption.AllDirectories))
            {
                if (this.listView1.FindItemWithText(file) == null)
                {
                    items[0] = Path.GetFileName(file);
                    items[1] = new FileInfo(file).Length.ToString();
                    items[5] = file;
                    this.listView1.Items.Add(new ListViewItem(items));
                }
            }
            this.label3.Text = this.listView1.Items.Count.ToString() + " Items";
            if (this.listView1.Items.Count <= 0 || Application.UseWaitCursor)
                return;
            this.optimize.Enabled = true;
        }

        private async void optimize_Click(object sender, EventArgs e)
        {
            // Both buttons stay off during the run, and UseWaitCursor acts as the running flag
            // that the add handlers check.
            this.optimize.Enabled = false;
            this.Reset.Enabled = false;
            this.label3.Text = "Optimizing";
            TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Normal);
            Application.UseWaitCursor = true;
            
            foreach (ListViewItem listViewItem in this.listView1.Items)
            {
                // Column 1 holds the byte size recorded when the file was added; each worker re-reads
                // the size the file has when the run starts.
                long orgsize = Convert.ToInt64(listViewItem.SubItems[1].Text);
                // The row index links each result back to its row; rows dropped in during a run go
                // at the end, so these indexes keep pointing at the same rows.
                this.flacfiles.Add(new FlacFile(listViewItem.Index, orgsize, listViewItem.SubItems[5].Text));
            }
            
            this.count = this.flacfiles.Count;
            
            // Progress is created on the UI thread and posts its callbacks there, so they can
            // update controls while the workers run.
            IProgress<OptimizedResult> progress = new Progress<OptimizedResult>((OptimizedResult result) =>
            {
                // A negative delta, meaning flac made a larger file, turns the row red.
                if (Convert.ToInt64(result.delta) < 0L)
                    this.listView1.Items[result.index].BackColor = Color.Red;
                this.listView1.Items[result.index].SubItems[2].Text = result.tempsize;
                this.listView1.Items[result.index].SubItems[3].Text = result.delta;
                this.listView1.Items[result.index].SubItems[4].Text = result.state;
                // Example: savedsize 1,572,864 gives 1536 KB, 1.5 MB and about 0.0015 GB, so the
                // MB branch shows "1.5 MB".
                this.kb = this.savedsize / 1024.0;
                this.mb = this.kb / 1024.0;
                this.gb = this.mb / 1024.0;
                if (this.gb >= 1.0)
                {
                    this.label1.Text = "実行中... " + this.current.ToString() + "/" + this.count.ToString() + "   " + this.gb.ToString("0.##") + " GB を減少した";
                }
                else if (this.mb >= 1.0)
                {
                    this.label1.Text = "実行中... " + this.current.ToString() + "/" + this.count.ToString() + "   " + this.mb.ToString("0.##") + " MB を減少した";
                }
                else
                {
                    this.label1.Text = "実行中... " + this.current.ToString() + "/" + this.count.ToString() + "   " + this.kb.ToString("0.##") + " KB を減少した";
                }
            });
            
            IProgress<int> taskbarprogress = new Progress<int>((int value) =>
            {
                // The taskbar bar shows finished files out of count.
                TaskbarManager.Instance.SetProgressValue(value, this.count);
            });
            
            await Task.Run(() =>
            {
                // The counters are reset before any worker starts, so the totals cover only this
                // run.
                this.current = 0;
                this.totalorgsize = 0L;
                this.savedsize = 0L;

                // The cap keeps at most four flac.exe processes running at once.
                Parallel.For(0, this.flacfiles.Count, new ParallelOptions()
                {
                    MaxDegreeOfParallelism = 4
                }, i =>
                {
                    try
                    {
                        var result = this.Optimize(this.flacfiles[i].path, new FileInfo(this.flacfiles[i].path).Length, this.flacfiles[i].index);
                        progress.Report(result);
                        taskbarprogress.Report(this.current);
                    }
                    catch (Exception ex)
                    {
                        // An exception leaves that file's row blank and out of current and
                        // totalorgsize, and the other files keep going.
                        MessageBox.Show("エラー:" + ex.Message);
                    }
                });
            });
            
            Application.UseWaitCursor = false;
            // Removes the running prefix when the label still holds it with the final counts,
            // leaving only the saved-size text.
            this.label1.Text = this.label1.Text.Replace("実行中... " + this.current + "/" + this.count + "   ", "");
            // If every file failed, totalorgsize is zero and the average reads NaN.
            this.label3.Text = "Optimized AVG  " + (this.savedsize * 100.0 / this.totalorgsize).ToString("0.00") + "％";
            SystemSounds.Asterisk.Play();
            TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
            // The chained assignment clears the int counters and the double unit values together;
            // totalorgsize is reset at the start of the next run.
            this.gb = this.mb = this.kb = this.count = this.current = 0;
            this.savedsize = 0L;
            // flacfiles is cleared so a second run rebuilds it from the current list rows.
            this.flacfiles.Clear();
            // Re-enabling lets the same rows be run again, since flacfiles is rebuilt from them.
            this.optimize.Enabled = true;
            this.Reset.Enabled = true;
        }

        protected override void Dispose(bool disposing)
        {
            // components owns timer1, so disposing it stops the timer.
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(MainForm));
            this.opd_src = new Button();
            this.optimize = new Button();
            this.label1 = new Label();
            this.listView1 = new ListView();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            this.columnHeader3 = new ColumnHeader();
            this.columnHeader4 = new ColumnHeader();
            this.columnHeader5 = new ColumnHeader();
            this.columnHeader6 = new ColumnHeader();
            this.Reset = new Button();
            this.panel1 = new Panel();
            this.label2 = new Label();
            this.label3 = new Label();
            this.timer1 = new Timer(this.components);
            this.folderBrowserDialog1 = new FolderBrowserDialog();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            this.opd_src.FlatAppearance.BorderSize = 0;
            this.opd_src.FlatStyle = FlatStyle.Flat;
            this.opd_src.Font = new Font("メイリオ", 20.25f, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Point, (byte)128);
            this.opd_src.Location = new Point(6, 3);
            this.opd_src.Name = "opd_src";
            this.opd_src.Size = new Size(34, 44);
            this.opd_src.TabIndex = 3;
            this.opd_src.Text = "+";
            this.opd_src.UseVisualStyleBackColor = true;
            this.opd_src.Click += new EventHandler(this.opd_src_Click);
            this.optimize.Enabled = false;
            this.optimize.FlatAppearance.BorderSize = 0;
            this.optimize.FlatStyle = FlatStyle.Flat;
            this.optimize.Font = new Font("MS UI Gothic", 12f);
            this.optimize.Image = (Image)componentResourceManager.GetObject("optimize.Image");
            this.optimize.Location = new Point(46, 3);
            this.optimize.Name = "optimize";
            this.optimize.Size = new Size(45, 44);
            this.optimize.TabIndex = 24;
            this.optimize.UseVisualStyleBackColor = true;
            this.optimize.Click += new EventHandler(this.optimize_Click);
            this.label1.Anchor = AnchorStyles.Left;
            this.label1.AutoSize = true;
            this.label1.Font = new Font("メイリオ", 10f);
            this.label1.ForeColor = SystemColors.Window;
            this.label1.Location = new Point(2, 5);
            this.label1.Name = "label1";
            this.label1.Size = new Size(66, 21);
            this.label1.TabIndex = 27;
            this.label1.Text = "準備完了";
            this.listView1.AllowDrop = true;
            this.listView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.listView1.BackColor = SystemColors.WindowText;
            this.listView1.BorderStyle = BorderStyle.None;
            this.listView1.Columns.AddRange(new ColumnHeader[6]
            {
        this.columnHeader1,
        this.columnHeader2,
        this.columnHeader3,
        this.columnHeader4,
        this.columnHeader5,
        this.columnHeader6
            });
            this.listView1.Font = new Font("メイリオ", 10f, FontStyle.Regular, GraphicsUnit.Point, (byte)128);
            this.listView1.ForeColor = SystemColors.Window;
            this.listView1.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.listView1.Location = new Point(0, 52);
            this.listView1.Name = "listView1";
            this.listView1.Size = new Size(1008, 522);
            this.listView1.TabIndex = 5;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = View.Details;
            this.listView1.DragDrop += new DragEventHandler(this.listView1_DragDrop);
            this.listView1.DragEnter += new DragEventHandler(this.listView1_DragEnter);
            this.columnHeader1.Text = "ファイル名";
            this.columnHeader1.Width = 160;
            this.columnHeader2.Text = "サイズ";
            this.columnHeader2.Width = 120;
            this.columnHeader3.Text = "最適化サイズ";
            this.columnHeader3.Width = 120;
            this.columnHeader4.Text = "デルタ";
            this.columnHeader5.Text = "ステータス";
            this.columnHeader5.Width = 130;
            this.columnHeader6.Text = "ファイルパス";
            this.columnHeader6.Width = 1450;
            this.Reset.FlatAppearance.BorderSize = 0;
            this.Reset.FlatStyle = FlatStyle.Flat;
            this.Reset.Font = new Font("MS UI Gothic", 12f);
            this.Reset.ForeColor = SystemColors.ControlText;
            this.Reset.Image = (Image)componentResourceManager.GetObject("Reset.Image");
            this.Reset.Location = new Point(97, 6);
            this.Reset.Name = "Reset";
            this.Reset.Size = new Size(40, 44);
            this.Reset.TabIndex = 28;
            this.Reset.UseVisualStyleBackColor = true;
            this.Reset.Click += new EventHandler(this.Reset_Click);
            this.panel1.BackColor = Color.FromArgb(0, 122, 204);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new Point(0, 572);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(1008, 29);
            this.panel1.TabIndex = 29;
            this.label2.AutoSize = true;
            this.label2.BackColor = SystemColors.WindowText;
            this.label2.Font = new Font("メイリオ", 12f, FontStyle.Regular, GraphicsUnit.Point, (byte)128);
            this.label2.ForeColor = SystemColors.ControlDark;
            this.label2.Location = new Point(70, 197);
            this.label2.Name = "label2";
            this.label2.Size = new Size(322, 24);
            this.label2.TabIndex = 30;
            this.label2.Text = "ここにFLACファイルをドラッグ＆ドロップ";
            this.label3.AutoSize = true;
            this.label3.Font = new Font("メイリオ", 15f, FontStyle.Regular, GraphicsUnit.Point, (byte)128);
            this.label3.ForeColor = SystemColors.WindowFrame;
            this.label3.Location = new Point(149, 13);
            this.label3.Name = "label3";
            this.label3.Size = new Size(74, 30);
            this.label3.TabIndex = 31;
            this.label3.Text = "Ready";
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Control;
            this.ClientSize = new Size(1008, 601);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.Reset);
            this.Controls.Add(this.opd_src);
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.optimize);
            this.Name = "Form1";
            this.Text = "FLAC Optimizer 2";
            this.Resize += new EventHandler(this.Form1_Resize);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
