using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace منظف_النظام
{
    /// <summary>
    /// Window with five cleaning options run together by btnClean_Click and a separate
    /// command-based speed-up run by BtnOptimize_Click. Both write progress into txtLog through
    /// UpdateLog.
    /// </summary>
    public class MainForm : Form
    {
        #region Components
        private TextBox txtLog;
        private Button btnClean;
        private ProgressBar progressBar;
        private CheckBox chkTemp;
        private CheckBox chkPrefetch;
        private CheckBox chkMemory;
        private CheckBox chkRecycleBin;
        private CheckBox chkBrowserCache;
        private Label lblStatus;
        private Button btnSelectAll;
        private Button btnOptimize;

        /// <summary>
        /// Returns nonzero on success. Callers ignore the result, so a process whose working set
        /// isn't trimmed is passed over silently.
        /// </summary>
        [DllImport("psapi.dll")]
        private static extern int EmptyWorkingSet(IntPtr hwProc);

        /// <summary>
        /// Bit flags for SHEmptyRecycleBin, combinable with OR. Only SHERB_NOCONFIRMATION is passed
        /// below, so the progress UI and the sound stay on.
        /// </summary>
        [Flags]
        private enum RecycleBinFlags : int
        {
            SHERB_NOCONFIRMATION = 0x00000001,
            SHERB_NOPROGRESSUI = 0x00000002,
            SHERB_NOSOUND = 0x00000004
        }

        [DllImport("Shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, RecycleBinFlags dwFlags);
        #endregion

        public MainForm()
        {
            // The title is set after the controls are built. Start_ShowsTitleAndFiveTickedOptions
            // compares it exactly.
            InitializeUI();
            this.Text = "🚀 منظف النظام المتقدم - System Optimizer Pro";
        }

        private void InitializeUI()
        {
            // Layout is suspended while the controls are added. ResumeLayout(false) skips the
            // immediate layout pass, since every position is absolute.
            this.SuspendLayout();

            // إعدادات النافذة الرئيسية
            ClientSize = new Size(650, 650);
            Font = new Font("Tahoma", 9);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(240, 245, 255);

            // إضافة بانر إعلاني
            Panel bannerPanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(ClientSize.Width, 100),
                BackColor = Color.FromArgb(0, 60, 113),
                Dock = DockStyle.Top
            };

            // عناصر البانر
            Label lblBannerTitle = new Label
            {
                Text = "🚀 ابدأ رحلتك الذكية في السوق السعودي",
                ForeColor = Color.White,
                Font = new Font("Tahoma", 12, FontStyle.Bold),
                Location = new Point(15, 15),
                AutoSize = true
            };

            Label lblBannerDesc1 = new Label
            {
                Text = "مستكشف السوق هو رفيقك الأمثل لفهم تحركات الأسهم وتحليل الفرص بعين احترافية",
                ForeColor = Color.FromArgb(200, 230, 255),
                Font = new Font("Tahoma", 8.5f, FontStyle.Regular),
                Location = new Point(15, 40),
                AutoSize = true
            };

            Label lblBannerDesc2 = new Label
            {
                Text = "حمّل البرنامج اليوم وحقق أهدافك بثقة ووضوح",
                ForeColor = Color.FromArgb(200, 230, 255),
                Font = new Font("Tahoma", 8.5f, FontStyle.Regular),
                Location = new Point(15, 60),
                AutoSize = true
            };

            Button btnDownload = new Button
            {
                Text = "⬇️ حمّل الآن",
                BackColor = Color.FromArgb(255, 195, 0),
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(470, 30),
                Size = new Size(150, 40),
                Font = new Font("Tahoma", 10, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnDownload.FlatAppearance.BorderSize = 0;
            btnDownload.Click += (s, e) =>
            {
                Process.Start(new ProcessStartInfo { FileName = "https://www.download-site.example/Home/Download", UseShellExecute = true });
            };

            bannerPanel.Controls.Add(lblBannerTitle);
            bannerPanel.Controls.Add(lblBannerDesc1);
            bannerPanel.Controls.Add(lblBannerDesc2);
            bannerPanel.Controls.Add(btnDownload);
            // The banner docks to the top at height 100, so every control below it is placed from
            // yPos = 100 + 20 = 120.
            Controls.Add(bannerPanel);

            // موقع البدء بعد البانر
            int yPos = bannerPanel.Height + 20;

            // مجموعة خيارات التنظيف
            GroupBox grpOptions = new GroupBox
            {
                Text = "خيارات التنظيف المتقدم",
                Location = new Point(20, yPos),
                Size = new Size(610, 180),
                Font = new Font("Tahoma", 9, FontStyle.Bold)
            };

            // إنشاء خيارات التنظيف
            chkTemp = new CheckBox { Text = "🗑️ الملفات المؤقتة (Temp)", Checked = true, Location = new Point(30, 30), AutoSize = true, Font = new Font("Tahoma", 9) };
            chkPrefetch = new CheckBox { Text = "⚡ ملفات Prefetch", Checked = true, Location = new Point(30, 60), AutoSize = true, Font = new Font("Tahoma", 9) };
            chkMemory = new CheckBox { Text = "🧠 تحسين استخدام الذاكرة", Checked = true, Location = new Point(250, 30), AutoSize = true, Font = new Font("Tahoma", 9) };
            chkRecycleBin = new CheckBox { Text = "🗂️ سلة المحذوفات", Checked = true, Location = new Point(250, 60), AutoSize = true, Font = new Font("Tahoma", 9) };
            chkBrowserCache = new CheckBox { Text = "🌐 ذاكرة المتصفحات", Checked = true, Location = new Point(30, 90), AutoSize = true, Font = new Font("Tahoma", 9) };

            // أزرار التحديد
            btnSelectAll = new Button
            {
                Text = "☑️ تحديد الكل",
                Location = new Point(250, 130),
                Size = new Size(120, 30),
                Font = new Font("Tahoma", 9),
                BackColor = Color.FromArgb(230, 230, 230)
            };
            // Both selection buttons go through ToggleAllChecks. A new option must be added there
            // as well as to AnyOptionSelected, CalculateTaskCount and the task list in
            // btnClean_Click.
            btnSelectAll.Click += (s, e) => ToggleAllChecks(true);

            Button btnDeselectAll = new Button
            {
                Text = "☐ إلغاء الكل",
                Location = new Point(380, 130),
                Size = new Size(120, 30),
                Font = new Font("Tahoma", 9),
                BackColor = Color.FromArgb(230, 230, 230)
            };
            btnDeselectAll.Click += (s, e) => ToggleAllChecks(false);

            // إضافة العناصر إلى المجموعة
            grpOptions.Controls.Add(chkTemp);
            grpOptions.Controls.Add(chkPrefetch);
            grpOptions.Controls.Add(chkMemory);
            grpOptions.Controls.Add(chkRecycleBin);
            grpOptions.Controls.Add(chkBrowserCache);
            grpOptions.Controls.Add(btnSelectAll);
            grpOptions.Controls.Add(btnDeselectAll);
            Controls.Add(grpOptions);

            // أزرار العمل
            btnClean = new Button
            {
                Text = "🔄 بدء التنظيف",
                Location = new Point(440, yPos + 190),
                Size = new Size(170, 45),
                Font = new Font("Tahoma", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 123, 255),
                ForeColor = Color.White
            };
            btnClean.Click += btnClean_Click;

            btnOptimize = new Button
            {
                Text = "⚡ تسريع النظام",
                Location = new Point(260, yPos + 190),
                Size = new Size(170, 45),
                Font = new Font("Tahoma", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(40, 167, 69),
                ForeColor = Color.White
            };
            btnOptimize.Click += BtnOptimize_Click;

            // شريط التقدم
            progressBar = new ProgressBar
            {
                Location = new Point(20, yPos + 250),
                Size = new Size(610, 25)
            };

            // سجل العمليات
            Label lblLogTitle = new Label
            {
                Text = "سجل العمليات:",
                Location = new Point(20, yPos + 290),
                AutoSize = true,
                Font = new Font("Tahoma", 9, FontStyle.Bold)
            };

            // The log spans y 440 to 620 (yPos + 320, height 180). ReadOnly blocks typing, but
            // AppendText still writes.
            txtLog = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(20, yPos + 320),
                Size = new Size(610, 180),
                ReadOnly = true,
                Font = new Font("Tahoma", 8.25f),
                BackColor = Color.FromArgb(30, 30, 40),
                ForeColor = Color.White
            };

            // At yPos + 510 = 630 with height 20, the status label ends exactly at the 650-pixel
            // client height, so anything lower is clipped.
            lblStatus = new Label
            {
                Text = "جاهز للبدء",
                Location = new Point(20, yPos + 510),
                Size = new Size(300, 20),
                Font = new Font("Tahoma", 9, FontStyle.Bold)
            };

            Button btnVisitSite = new Button
            {
                Text = "🌐 زيارة موقع مستكشف السوق",
                Location = new Point(440, yPos + 510),
                Size = new Size(190, 30),
                BackColor = Color.FromArgb(106, 90, 205),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnVisitSite.FlatAppearance.BorderSize = 0;
            btnVisitSite.Click += (s, e) => Process.Start("https://www.download-site.example/");

            Controls.Add(btnClean);
            Controls.Add(btnOptimize);
            Controls.Add(progressBar);
            Controls.Add(lblLogTitle);
            Controls.Add(txtLog);
            Controls.Add(lblStatus);
            Controls.Add(btnVisitSite);

            this.ResumeLayout(false);
        }

        private void ToggleAllChecks(bool state)
        {
            chkTemp.Checked = state;
            chkPrefetch.Checked = state;
            chkMemory.Checked = state;
            chkRecycleBin.Checked = state;
            chkBrowserCache.Checked = state;
        }

        /// <summary>
        /// Runs every ticked cleaner concurrently, waits for all of them, then sums their counts.
        /// The buttons stay disabled until the finally block, so a second click can't start an
        /// overlapping run.
        /// </summary>
        private async void btnClean_Click(object sender, EventArgs e)
        {
            // The check comes before any control changes, so an empty selection leaves the log,
            // the progress bar and the status untouched.
            if (!AnyOptionSelected())
            {
                MessageBox.Show("يرجى اختيار خيار واحد على الأقل!", "تنبيه",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnClean.Enabled = false;
            btnOptimize.Enabled = false;
            progressBar.Value = 0;
            txtLog.Clear();
            lblStatus.Text = "جارٍ التنظيف...";

            int totalDeleted = 0;
            List<Task<int>> tasks = new List<Task<int>>();
            // Only feeds the progress step, so it must equal the number of tasks added below.
            int taskCount = CalculateTaskCount();

            try
            {
                // بدء عمليات التنظيف
                if (chkTemp.Checked) tasks.Add(CleanDirectoryAsync(Path.GetTempPath(), "الملفات المؤقتة"));
                if (chkPrefetch.Checked) tasks.Add(CleanDirectoryAsync(@"C:\Windows\Prefetch", "ملفات Prefetch"));
                if (chkRecycleBin.Checked) tasks.Add(CleanRecycleBinAsync());
                if (chkBrowserCache.Checked) tasks.Add(CleanBrowserCacheAsync());
                if (chkMemory.Checked) tasks.Add(OptimizeMemoryAsync());

                // انتظار اكتمال جميع العمليات
                int[] results = await Task.WhenAll(tasks);

                // Results come back in the order the tasks were added, but progress moves only
                // after all have finished, in integer steps: five tasks add 20 each, two add 50,
                // one adds 100. The steps never exceed 100, so Value stays within the default
                // Maximum.
                foreach (int count in results)
                {
                    totalDeleted += count;
                    progressBar.Value += (100 / taskCount);
                }

                txtLog.AppendText($"\n✅ تم الانتهاء بنجاح! العناصر المحذوفة: {totalDeleted}\n");
                lblStatus.Text = "اكتمل التنظيف";
                MessageBox.Show($"تم تنظيف النظام بنجاح!\nالعناصر المحذوفة: {totalDeleted}",
                    "عملية مكتملة", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Reached only by failures that escape a cleaner. Each cleaner catches its own
                // errors and returns a count instead, so one failure doesn't stop the others.
                txtLog.AppendText("\n❌ خطأ: " + ex.Message + "\n");
                lblStatus.Text = "حدث خطأ أثناء التنظيف";
            }
            finally
            {
                btnClean.Enabled = true;
                btnOptimize.Enabled = true;
            }
        }

        /// <summary>
        /// Runs RestartExplorer and five commands in order on a worker thread. The buttons are
        /// disabled inside the try, so the finally always re-enables them.
        /// </summary>
        private async void BtnOptimize_Click(object sender, EventArgs e)
        {
            try
            {
                btnClean.Enabled = false;
                btnOptimize.Enabled = false;
                lblStatus.Text = "جارٍ تسريع النظام...";

                txtLog.AppendText("\n⚡ بدء عملية تسريع النظام...");

                // خارج خيط الواجهة كي لا تتجمد النافذة أثناء انتظار الأوامر
                await Task.Run(() =>
                {
                    // إعادة تشغيل مستكشف Windows 
                    RestartExplorer();

                    // تحسينات النظام
                    RunCommand("ipconfig /flushdns");
                    RunCommand("netsh int ip reset");
                    RunCommand("powercfg /h off");
                    RunCommand("bcdedit /set {current} bootmenupolicy legacy");
                    RunCommand("fsutil behavior set memoryusage 2");
                });

                txtLog.AppendText("\n✅ تم تسريع النظام بنجاح!");
                lblStatus.Text = "اكتمل التسريع";
                MessageBox.Show("تم تسريع النظام بنجاح!\nسيكون تأثير التحسين ملحوظاً بعد إعادة التشغيل",
                    "عملية مكتملة", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                txtLog.AppendText("\n❌ خطأ في التسريع: " + ex.Message);
                lblStatus.Text = "فشل في التسريع";
            }
            finally
            {
                btnClean.Enabled = true;
                btnOptimize.Enabled = true;
            }
        }

        private bool AnyOptionSelected()
        {
            return chkTemp.Checked || chkPrefetch.Checked ||
                   chkMemory.Checked || chkRecycleBin.Checked || chkBrowserCache.Checked;
        }

        /// <summary>
        /// Math.Max keeps the progress divisor in btnClean_Click at least 1, so it can never divide
        /// by zero.
        /// </summary>
        private int CalculateTaskCount()
        {
            int count = 0;
            if (chkTemp.Checked) count++;
            if (chkPrefetch.Checked) count++;
            if (chkRecycleBin.Checked) count++;
            if (chkBrowserCache.Checked) count++;
            if (chkMemory.Checked) count++;
            return Math.Max(count, 1);
        }

        #region Cleaning Methods
        /// <summary>
        /// Deletes only the direct children of path. Each top-level file or folder counts as one,
        /// with all its contents, and entries that fail to delete are skipped uncounted. A missing
        /// folder returns 0 and touches nothing.
        /// </summary>
        private async Task<int> CleanDirectoryAsync(string path, string label)
        {
            int deleted = 0;
            // This line and the Exists check run on the caller's thread before the first await.
            // The deletion loops run on a worker and log through UpdateLog.
            UpdateLog($"\n🔍 جاري تنظيف {label}...");

            if (!Directory.Exists(path))
            {
                UpdateLog("ℹ️ المجلد غير موجود");
                return 0;
            }

            try
            {
                await Task.Run(() =>
                {
                    foreach (string file in Directory.GetFiles(path))
                    {
                        try { File.Delete(file); deleted++; UpdateLog($"🗑️ {Path.GetFileName(file)}"); }
                        catch { continue; }
                    }
                    foreach (string dir in Directory.GetDirectories(path))
                    {
                        try { Directory.Delete(dir, true); deleted++; UpdateLog($"🗑️ {Path.GetFileName(dir)}"); }
                        catch { continue; }
                    }
                });
            }
            catch (Exception ex)
            {
                // تعذّر سرد المجلد (مثلاً دون صلاحيات المسؤول): يُسجَّل الخطأ وتكمل بقية المهام
                UpdateLog($"❌ فشل في تنظيف {label}: {ex.Message}");
                // Reached when listing the folder fails. Returns whatever was deleted before the
                // failure, usually 0, and the run goes on.
                return deleted;
            }

            UpdateLog($"✅ تم تنظيف {label}: {deleted} عنصر");
            return deleted;
        }

        /// <summary>
        /// Counts as one item whenever SHEmptyRecycleBin returns without throwing. Its result code
        /// isn't examined.
        /// </summary>
        private async Task<int> CleanRecycleBinAsync()
        {
            UpdateLog("\n🗂️ جاري تفريغ سلة المحذوفات...");
            return await Task.Run(() =>
            {
                try
                {
                    // A null root path targets the recycle bins of all drives, and no owner window
                    // is given.
                    SHEmptyRecycleBin(IntPtr.Zero, null, RecycleBinFlags.SHERB_NOCONFIRMATION);
                    UpdateLog("✅ تم تفريغ سلة المحذوفات بنجاح");
                    return 1;
                }
                catch (Exception ex)
                {
                    UpdateLog($"❌ فشل في تفريغ السلة: {ex.Message}");
                    return 0;
                }
            });
        }

        /// <summary>
        /// Firefox profile cache2 folders are removed outright, while the Chrome and Edge
        /// Default\Cache folders are recreated empty. Each removed folder counts one. The first
        /// exception skips every browser after it, and the count so far is still returned.
        /// </summary>
        private async Task<int> CleanBrowserCacheAsync()
        {
            int deleted = 0;
            UpdateLog("\n🌐 جاري تنظيف ذاكرة المتصفحات...");

            await Task.Run(() =>
            {
                try
                {
                    // Firefox
                    string firefoxPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox\Profiles");
                    if (Directory.Exists(firefoxPath))
                    {
                        // Only profiles that actually contain cache2 add to the count.
                        foreach (string dir in Directory.GetDirectories(firefoxPath))
                        {
                            string cachePath = Path.Combine(dir, "cache2");
                            if (Directory.Exists(cachePath))
                            {
                                Directory.Delete(cachePath, true);
                                deleted++;
                            }
                        }
                    }

                    // Chrome
                    string chromePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data\Default\Cache");
                    if (Directory.Exists(chromePath))
                    {
                        Directory.Delete(chromePath, true);
                        Directory.CreateDirectory(chromePath);
                        deleted++;
                    }

                    // Edge
                    string edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\User Data\Default\Cache");
                    if (Directory.Exists(edgePath))
                    {
                        Directory.Delete(edgePath, true);
                        Directory.CreateDirectory(edgePath);
                        deleted++;
                    }

                    UpdateLog($"✅ تم تنظيف ذاكرة المتصفحات: {deleted} عنصر");
                }
                catch (Exception ex)
                {
                    UpdateLog($"❌ خطأ في تنظيف المتصفحات: {ex.Message}");
                }
            });
            return deleted;
        }

        /// <summary>
        /// Trims the working set of every listed process, skipping those that exit or refuse
        /// access. Returns 1 as its count whenever the loop completes.
        /// </summary>
        private async Task<int> OptimizeMemoryAsync()
        {
            UpdateLog("\n🧠 جاري تحسين استخدام الذاكرة...");
            return await Task.Run(() =>
            {
                try
                {
                    foreach (Process process in Process.GetProcesses())
                    {
                        try
                        {
                            // Reading Handle can throw for processes the current user can't open,
                            // and the catch moves on to the next one.
                            if (!process.HasExited) EmptyWorkingSet(process.Handle);
                        }
                        catch { continue; }
                    }
                    UpdateLog("💾 تم تحرير الذاكرة بنجاح");
                    return 1;
                }
                catch (Exception ex)
                {
                    UpdateLog($"❌ فشل تحرير الذاكرة: {ex.Message}");
                    return 0;
                }
            });
        }

        /// <summary>
        /// Kills every explorer process, then starts one new instance. If any Kill throws, the
        /// restart is skipped and only the error is logged.
        /// </summary>
        private void RestartExplorer()
        {
            try
            {
                foreach (Process process in Process.GetProcessesByName("explorer"))
                    process.Kill();
                Process.Start("explorer.exe");
                UpdateLog("🔄 تم إعادة تشغيل مستكشف Windows");
            }
            catch (Exception ex)
            {
                UpdateLog($"❌ خطأ في إعادة تشغيل المستكشف: {ex.Message}");
            }
        }

        /// <summary>
        /// cmd /c exits once the command finishes, and WaitForExit makes the commands run one after
        /// another. The success line is logged after exit whatever the exit code.
        /// </summary>
        private void RunCommand(string command)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + command)
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                };
                Process.Start(psi).WaitForExit();
                UpdateLog($"⚡ أمر تنفيذ: {command}");
            }
            catch (Exception ex)
            {
                UpdateLog($"⚠️ فشل تنفيذ الأمر: {command} - {ex.Message}");
            }
        }

        /// <summary>
        /// Invoke blocks the worker until the UI thread appends the line. The UI thread must keep
        /// pumping messages while a cleaner runs, which awaiting in the click handlers allows.
        /// </summary>
        private void UpdateLog(string message)
        {
            if (txtLog.InvokeRequired)
                txtLog.Invoke(new Action<string>(UpdateLog), message);
            else
                txtLog.AppendText(message + Environment.NewLine);
        }
        #endregion
    }
}
