/*
 * Tests the cleaning window by building it on one shared STA thread, clicking its buttons and
 * reading its private log, status and progress fields through reflection. Each test instance
 * creates a uniquely named temp folder and makes it the process's current directory, and
 * MakePrefetch builds its folder inside that scratch folder. RunForm queues the test body onto the
 * UI thread and blocks until it ends, while a timer closes every other open form and records its
 * title and text in boxes. Click pumps messages until the task re-enables its button and a new box
 * has been recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SystemCleaner.Tests
{
    // اختبارات مهام MainForm عبر أزراره، كما يبنيه Program، في مجلدات مؤقتة خاصة بالاختبار فقط
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder.
        /// </summary>
        private readonly string scratch = Path.Combine(Path.GetTempPath(), "sc-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor changes it, so Dispose can put it back.
        /// </summary>
        private readonly string oldDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// Entries are "title: text", one per closed box, in closing order; Click compares the
        /// count before and after a click to detect the task's final message.
        /// </summary>
        private readonly List<string> boxes = new List<string>();

        public MainFormTests()
        {
            Directory.CreateDirectory(scratch);
            // The current directory is process-wide, so the UI thread sees it too.
            Environment.CurrentDirectory = scratch;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDirectory;
            // Restored first so the folder being deleted is no longer the current directory; true
            // removes it recursively.
            Directory.Delete(scratch, true);
        }

        [Fact]
        public void Start_ShowsTitleAndFiveTickedOptions()
        {
            RunForm(form =>
            {
                Assert.Equal("🚀 منظف النظام المتقدم - System Optimizer Pro", form.Text);
                Assert.Equal("خيارات التنظيف المتقدم", Find<GroupBox>(form, null).Text);
                // Options counts every checkbox anywhere in the form, so exactly five exist and
                // all start ticked.
                Assert.Equal(5, Options(form).Count(c => c.Checked));
                Assert.Equal("جاهز للبدء", Status(form));
            });
        }

        [Fact]
        public void SelectAndDeselectAll_SetAllFiveOptions()
        {
            RunForm(form =>
            {
                // Unticking first makes the effect of select-all observable.
                Find<Button>(form, "☐ إلغاء الكل").PerformClick();
                Assert.All(Options(form), c => Assert.False(c.Checked));
                Find<Button>(form, "☑️ تحديد الكل").PerformClick();
                Assert.All(Options(form), c => Assert.True(c.Checked));
            });
        }

        [Fact]
        public void Clean_NothingTicked_WarnsAndCleansNothing()
        {
            string prefetch = MakePrefetch();
            RunForm(form =>
            {
                // With no texts, Only just unticks everything.
                Only(form);
                Click(form, "🔄 بدء التنظيف");
                // Exactly one box, with the warning title and text joined by ": ".
                Assert.Equal(new[] { "تنبيه: يرجى اختيار خيار واحد على الأقل!" }, boxes);
                Assert.Equal("", Log(form));
                Assert.Equal("جاهز للبدء", Status(form));
                // The two entries are APP.pf and the SUB folder, left untouched.
                Assert.Equal(2, Directory.GetFileSystemEntries(prefetch).Length);
            });
        }

        [Fact]
        public void Clean_Prefetch_RemovesAllOrLogsMissingOrUnreadableFolder()
        {
            RunForm(form =>
            {
                Only(form, "⚡ ملفات Prefetch");
                Click(form, "🔄 بدء التنظيف");
                // First run happens before any Prefetch folder exists.
                Assert.Contains("ℹ️ المجلد غير موجود", Log(form));
                Assert.Contains("العناصر المحذوفة: 0", Log(form));

                string prefetch = MakePrefetch();
                // Cleared so the exact check below sees only this run's box.
                boxes.Clear();
                Click(form, "🔄 بدء التنظيف");
                Assert.Empty(Directory.GetFileSystemEntries(prefetch));
                // The count 2 matches the top-level entries (APP.pf and SUB), not the three items
                // including inner.pf.
                Assert.Contains("✅ تم تنظيف ملفات Prefetch: 2 عنصر", Log(form));
                Assert.Contains("العناصر المحذوفة: 2", Log(form));
                Assert.Equal(new[] { "عملية مكتملة: تم تنظيف النظام بنجاح!\nالعناصر المحذوفة: 2" }, boxes);
                Assert.Equal(100, Field<ProgressBar>(form, "progressBar").Value);
                Assert.Equal("اكتمل التنظيف", Status(form));

                // مجلد لا يُسمح بسرده لمستخدم عادي (دون صلاحيات المسؤول): يُسجَّل الخطأ ويكتمل التنظيف
                MakePrefetch();
                // Mode 0 removes every permission; the finally restores 0755.
                chmod(prefetch, 0);
                // Only the effective uid changes, so the real root uid still allows seteuid(0) in
                // the finally.
                seteuid(65534); // root يتجاوز الأذونات، فيعمل التنظيف كالمستخدم nobody
                try { Click(form, "🔄 بدء التنظيف"); }
                finally { seteuid(0); chmod(prefetch, 0x1ed); }
                Assert.Contains("❌ فشل في تنظيف ملفات Prefetch: ", Log(form));
                // Zero deletions is still reported with the success message.
                Assert.Equal("عملية مكتملة: تم تنظيف النظام بنجاح!\nالعناصر المحذوفة: 0", boxes.Last());
                Assert.Equal("اكتمل التنظيف", Status(form));
                // Nothing was removed, so both entries remain.
                Assert.Equal(2, Directory.GetFileSystemEntries(prefetch).Length);
            });
        }

        /// <summary>
        /// Resolved from the C library by P/Invoke, so these tests need a Unix libc.
        /// </summary>
        [DllImport("libc")]
        private static extern int chmod(string path, uint mode);

        [DllImport("libc")]
        private static extern int seteuid(uint euid);

        [Fact]
        public void Clean_BrowserCaches_RemovesFirefoxChromeAndEdgeCaches()
        {
            // These two folders stand in as XDG_CONFIG_HOME and XDG_DATA_HOME below.
            string config = Path.Combine(scratch, "config"), data = Path.Combine(scratch, "data");
            // On Unix a backslash is not a separator, so each backslash path is a single literally
            // named folder.
            string firefox = Path.Combine(config, @"Mozilla\Firefox\Profiles", "abc.default", "cache2");
            string chrome = Path.Combine(data, @"Google\Chrome\User Data\Default\Cache");
            string edge = Path.Combine(data, @"Microsoft\Edge\User Data\Default\Cache");
            foreach (string cache in new[] { firefox, chrome, edge })
            {
                Directory.CreateDirectory(cache);
                File.WriteAllText(Path.Combine(cache, "entry"), "x");
            }
            // A profile without cache2; the expected count of 3 shows it is skipped.
            Directory.CreateDirectory(Path.Combine(config, @"Mozilla\Firefox\Profiles", "nocache.default"));
            // Saved so the finally can restore them; a null value removes the variable again.
            string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                RunForm(form =>
                {
                    Only(form, "🌐 ذاكرة المتصفحات");
                    Click(form, "🔄 بدء التنظيف");
                    // The Firefox cache2 folder is removed whole, while the Chrome and Edge cache
                    // folders are emptied but kept.
                    Assert.False(Directory.Exists(firefox));
                    Assert.Empty(Directory.GetFileSystemEntries(chrome));
                    Assert.Empty(Directory.GetFileSystemEntries(edge));
                    Assert.Contains("✅ تم تنظيف ذاكرة المتصفحات: 3 عنصر", Log(form));
                    Assert.Contains("العناصر المحذوفة: 3", Log(form));
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            }
        }

        [Fact]
        public void Clean_RecycleBinAndMemory_LogsBothAndCountsThem()
        {
            RunForm(form =>
            {
                Only(form, "🗂️ سلة المحذوفات", "🧠 تحسين استخدام الذاكرة");
                Click(form, "🔄 بدء التنظيف");
                Assert.Contains("✅ تم تفريغ سلة المحذوفات بنجاح", Log(form));
                Assert.Contains("💾 تم تحرير الذاكرة بنجاح", Log(form));
                // Each of the two options counts as one item, giving 2.
                Assert.Contains("العناصر المحذوفة: 2", Log(form));
            });
        }

        [Fact]
        public void Optimize_RestartsExplorerAndRunsFiveCommands()
        {
            RunForm(form =>
            {
                // True only if the button was disabled right after the click, so the work ran
                // without blocking the click.
                Assert.True(Click(form, "⚡ تسريع النظام"), "تجمدت النافذة حتى انتهى التسريع");
                Assert.Contains("🔄 تم إعادة تشغيل مستكشف Windows", Log(form));
                foreach (string command in new[] { "ipconfig /flushdns", "netsh int ip reset", "powercfg /h off",
                    "bcdedit /set {current} bootmenupolicy legacy", "fsutil behavior set memoryusage 2" })
                    Assert.Contains("⚡ أمر تنفيذ: " + command + Environment.NewLine, Log(form));
                Assert.Single(boxes);
                Assert.Equal("اكتمل التسريع", Status(form));
                Assert.True(Find<Button>(form, "🔄 بدء التنظيف").Enabled && Find<Button>(form, "⚡ تسريع النظام").Enabled);
            });
        }

        // ينشئ مجلد C:\Windows\Prefetch (اسم حرفي واحد) في مجلد العمل المؤقت: ملف ومجلد فرعي فيه ملف
        private string MakePrefetch()
        {
            // "C:\Windows\Prefetch" is not rooted on Unix, so Path.Combine appends it as one name
            // under scratch.
            string prefetch = Path.Combine(scratch, @"C:\Windows\Prefetch");
            Directory.CreateDirectory(Path.Combine(prefetch, "SUB"));
            File.WriteAllText(Path.Combine(prefetch, "APP.pf"), "x");
            File.WriteAllText(Path.Combine(prefetch, "SUB", "inner.pf"), "x");
            return prefetch;
        }

        // خيط واجهة واحد لكل الاختبارات: WindowsFormsSynchronizationContext في Mono يرسل الاستئنافات إلى أول خيط أنشأه
        private static readonly BlockingCollection<Action> uiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var queue = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                // Blocks until work arrives; the queue is never completed, so the loop ends only
                // with the process, and IsBackground keeps it from holding the process open.
                foreach (Action action in queue.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            // WinForms needs a single-threaded apartment, and it must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }

        // يشغّل النموذج على خيط الواجهة، ومؤقت يغلق كل صندوق رسالة ويسجّل عنوانه ونصه
        private void RunForm(Action<Form> body)
        {
            Exception failure = null;
            var done = new ManualResetEventSlim();
            // failure is written on the UI thread and read after done.Wait returns.
            uiWork.Add(() =>
            {
                try
                {
                    // Lets continuations inside the form's tasks resume on this thread.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    using (var form = new منظف_النظام.MainForm())
                    using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                    {
                        timer.Tick += (s, e) =>
                        {
                            // ToList takes a snapshot because Close changes OpenForms during the
                            // loop.
                            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                            {
                                // Reads a private field named msgbox_text; if the box type lacks
                                // it, ?. yields null and the entry ends in ": ".
                                var text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                                boxes.Add(box.Text + ": " + text?.GetValue(box));
                                box.Close();
                            }
                        };
                        timer.Start();
                        form.Show();
                        // The body runs while the timer is live; its ticks fire only when Click
                        // pumps messages with DoEvents.
                        body(form);
                    }
                }
                catch (Exception ex) { failure = ex; }
                finally { done.Set(); }
            });
            // After two minutes the test fails even though the queued work may still be running.
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "بقي النموذج عالقاً");
            // Rethrows on the test thread, wrapping the UI-thread exception as inner.
            if (failure != null) throw new Exception("فشل الاختبار", failure);
        }

        // ينقر الزر ثم يضخ الرسائل حتى تنتهي المهمة (يعود الزر مفعلاً ويُغلق صندوق رسالتها)؛
        // يعيد true إن عاد النقر والمهمة ما زالت تعمل والزر معطّل، أي لم تتجمد النافذة
        private bool Click(Form form, string text)
        {
            Button button = Find<Button>(form, text);
            // Box count before the click; a larger count means the task's final box appeared.
            int seen = boxes.Count;
            button.PerformClick();
            bool busy = !button.Enabled;
            var watch = Stopwatch.StartNew();
            // Keeps pumping while the button is disabled or no new box has appeared, for at most
            // 60 seconds.
            while ((!button.Enabled || boxes.Count == seen) && watch.Elapsed < TimeSpan.FromSeconds(60))
                Application.DoEvents();
            Assert.True(button.Enabled && boxes.Count > seen, "لم تنته المهمة: " + text + "\n" + Log(form));
            return busy;
        }

        // يلغي كل الخيارات بزرها ثم يحدد المعطاة فقط
        private static void Only(Form form, params string[] texts)
        {
            // Relies on the deselect-all button, not on setting each box directly.
            Find<Button>(form, "☐ إلغاء الكل").PerformClick();
            foreach (string text in texts)
                Find<CheckBox>(form, text).Checked = true;
        }

        private static string Log(Form form) => Field<TextBox>(form, "txtLog").Text;

        private static string Status(Form form) => Field<Label>(form, "lblStatus").Text;

        private static T Field<T>(Form form, string name) =>
            (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        private static List<CheckBox> Options(Control root) => All(root).OfType<CheckBox>().ToList();

        /// <summary>
        /// Single throws unless exactly one control matches; null text matches every control of
        /// type T.
        /// </summary>
        private static T Find<T>(Control root, string text) where T : Control =>
            All(root).OfType<T>().Single(c => text == null || c.Text == text);

        /// <summary>
        /// Depth-first, each control before its children, covering nested containers such as the
        /// group box.
        /// </summary>
        private static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }
}
