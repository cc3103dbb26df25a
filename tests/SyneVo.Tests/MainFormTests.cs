/*
 * Drives MainForm end to end: private controls and methods are reached by reflection, buttons are
 * clicked with PerformClick, and the message loop is pumped so handlers and the miner's output can
 * reach the form. The constructor clears settings and test-mode output files before every test,
 * and Dispose kills any miner the form still holds before disposing it. PumpUntil gives
 * asynchronous work up to five seconds, and Answer closes modal boxes from a timer so a click that
 * opens one can return. Parallel runs are off because every test shares this one folder, its
 * settings.ini and t-rex.exe, which MissingMinerIsReported renames.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SyneVo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyneVo.Tests
{
    /// <summary>
    /// Drives a real, shown MainForm: controls are read from its private fields and clicked with
    /// PerformClick. The test output folder is the program's folder, with t-rex.exe beside it.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Tests expect the form to write settings.ini and its test-mode files into this same
        /// folder.
        /// </summary>
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string SettingsPath = Path.Combine(Dir, "settings.ini");
        /// <summary>
        /// Stays null when a test never calls Show, which Dispose checks for.
        /// </summary>
        private MainForm form;

        public MainFormTests()
        {
            // xUnit builds a new instance per test, so this runs before each one; File.Delete does
            // not throw when the file is absent.
            foreach (string name in new string[] { "settings.ini", "selftest.txt", "uicheck.txt", "langtest.txt" })
            {
                File.Delete(Path.Combine(Dir, name));
            }
        }

        public void Dispose()
        {
            // The form is already disposed after a confirmed Close, as in
            // ClosingWhileMiningAsksFirst.
            if (form != null && !form.IsDisposed)
            {
                // Read before form.Dispose; t-rex.exe started for mining runs until killed, so it
                // would otherwise outlive the test.
                Process p = Field<Process>("miner");
                if (p != null && !p.HasExited) p.Kill();
                form.Dispose();
            }
        }

        private void Show()
        {
            form = new MainForm();
            form.Show();
            // Lets the form's load and show handlers run before the test touches controls.
            Application.DoEvents();
        }

        private T Field<T>(string name)
        {
            // A wrong name makes GetField return null and fail here; a wrong T fails the cast.
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// Pumps events until done() holds or five seconds pass; returns done().
        /// </summary>
        private static bool PumpUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Checked before each pump; at 20 ms per sleep this is at most about 250 rounds.
            while (!done() && watch.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            // Evaluated once more so a condition met during the last round still counts.
            return done();
        }

        /// <summary>
        /// Enters a braverex1 wallet, clicks Start, waits for the stand-in's lines and returns the
        /// miner's process id.
        /// </summary>
        private int StartMiner()
        {
            // Starts with braverex1 and has no space, which BadWalletsShowABoxAndStartNothing
            // shows are required.
            Field<TextBox>("txtWallet").Text = "braverex1abc";
            Field<Button>("btnStart").PerformClick();
            // This line in txtLog shows the process started and its output reached the form.
            Assert.True(PumpUntil(delegate { return Field<TextBox>("txtLog").Text.Contains("nonce range size: 134217728"); }));
            // Read while the process is still running, so Id is available.
            return Field<Process>("miner").Id;
        }

        private static bool Running(int pid)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as not running.
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs action and answers each message box it opens; returns the last box's caption, or
        /// null when no box opened.
        /// </summary>
        private static string Answer(DialogResult answer, Action action)
        {
            string caption = null;
            // A Windows Forms timer ticks on the UI thread, also inside a message box's modal
            // loop, so it can answer a box opened by action.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                // Copied first because setting DialogResult closes the box and changes OpenForms
                // while it would be enumerated.
                Form[] open = new Form[Application.OpenForms.Count];
                ((System.Collections.ICollection)Application.OpenForms).CopyTo(open, 0);
                foreach (Form box in open)
                {
                    // Any form other than MainForm is taken as a box; later boxes overwrite
                    // caption, so the last one wins.
                    if (!(box is MainForm))
                    {
                        caption = box.Text;
                        box.DialogResult = answer;
                    }
                }
            };
            timer.Start();
            action();
            // Stops ticking so boxes opened later are not answered.
            timer.Dispose();
            return caption;
        }

        [Fact]
        public void StartMiningRunsTheMinerWithWalletAndPool()
        {
            Show();
            // Index 1 is the solo pool, which the test expects on port 13334 and saved as
            // pool=solo.
            Field<ComboBox>("cmbPool").SelectedIndex = 1;
            StartMiner();

            string log = Field<TextBox>("txtLog").Text;
            Assert.Contains("pool: stratum+tcp://203.0.113.10:13334", log);
            // The user sent to the miner is the wallet, a dot and the machine name.
            Assert.Contains("user: braverex1abc." + Environment.MachineName, log);
            Assert.Contains("13334", Field<Label>("lblStatus").Text);
            string settings = File.ReadAllText(SettingsPath);
            Assert.Contains("wallet=braverex1abc", settings);
            Assert.Contains("pool=solo", settings);
            // Stops the miner here so Dispose has nothing to kill.
            Field<Button>("btnStop").PerformClick();
        }

        [Fact]
        public void StopEndsTheMinerAndResetsTheButtons()
        {
            Show();
            int pid = StartMiner();
            Field<Button>("btnStop").PerformClick();

            Assert.True(PumpUntil(delegate { return !Running(pid); }));
            // Chinese text because the default language is zh.
            Assert.Equal("状态：已停止", Field<Label>("lblStatus").Text);
            Assert.True(Field<Button>("btnStart").Enabled);
            Assert.False(Field<Button>("btnStop").Enabled);
        }

        [Fact]
        public void MinerQuittingByItselfResetsTheFormForANewStart()
        {
            Show();
            StartMiner();
            // Killed from outside, so only the form's own exit handling can reset the buttons.
            Field<Process>("miner").Kill();

            Assert.True(PumpUntil(delegate { return Field<Button>("btnStart").Enabled; }));
            Assert.Equal("状态：已停止", Field<Label>("lblStatus").Text);
            Assert.False(Field<Button>("btnStop").Enabled);
            // The wallet is still set; port 13333 shows the default pool, index 0.
            Field<Button>("btnStart").PerformClick();
            Assert.Equal("状态：运行中（端口 13333）", Field<Label>("lblStatus").Text);
        }

        [Fact]
        public void CheckGpuLogsTheDeviceList()
        {
            Show();
            // No pumping follows, so the device list must be in the log when the click returns.
            Field<Button>("btnCheck").PerformClick();
            Assert.Contains("stand-in device - no GPU here", Field<TextBox>("txtLog").Text);
        }

        [Fact]
        public void PickingALanguageSwitchesTextsAndSavesIt()
        {
            Show();
            ComboBox pool = Field<ComboBox>("cmbPool");
            // Chosen first so the pool item's text is checked after the language switch.
            pool.SelectedIndex = 1;
            Field<ComboBox>("cmbLang").SelectedIndex = 1;

            Assert.Equal("SyneVo 1.5 - Etchash", form.Text);
            Assert.Equal("Start mining", Field<Button>("btnStart").Text);
            Assert.Equal("Check GPU", Field<Button>("btnCheck").Text);
            Assert.Equal("Wallet address", Field<Label>("lblWallet").Text);
            Assert.Equal("Etchash SOLO (port 13334, 0.5% fee)", pool.Text);
            Assert.Contains("Language switched to English.", Field<TextBox>("txtLog").Text);
            Assert.Contains("lang=en", File.ReadAllText(SettingsPath));
            // Switching back must overwrite the saved language.
            Field<ComboBox>("cmbLang").SelectedIndex = 0;
            Assert.Contains("lang=zh", File.ReadAllText(SettingsPath));
        }

        [Fact]
        public void SettingsAreLoadedAtStart()
        {
            // A line without '=' and an unknown key must be skipped without stopping the lines
            // after them.
            File.WriteAllText(SettingsPath, "wallet=braverex1saved\nno equals sign\ncolour=red\npool=solo\nlang=en\n");
            Show();

            Assert.Equal("braverex1saved", Field<TextBox>("txtWallet").Text);
            Assert.Equal(1, Field<ComboBox>("cmbPool").SelectedIndex);
            Assert.Equal("Start mining", Field<Button>("btnStart").Text);
        }

        [Fact]
        public void ClosingWhileMiningAsksFirst()
        {
            Show();
            int pid = StartMiner();
            // Deleted so the later Exists checks prove that closing wrote the settings again.
            File.Delete(SettingsPath);

            // Answering No must keep the form open and the miner running, yet settings are still
            // saved.
            Assert.NotNull(Answer(DialogResult.No, delegate { form.Close(); }));
            Assert.True(form.Visible);
            Assert.True(Running(pid));
            Assert.True(File.Exists(SettingsPath));
            File.Delete(SettingsPath);
            // Answering Yes closes the form and the miner must then exit.
            Assert.NotNull(Answer(DialogResult.Yes, delegate { form.Close(); }));
            Assert.False(form.Visible);
            Assert.True(PumpUntil(delegate { return !Running(pid); }));
            Assert.True(File.Exists(SettingsPath));
        }

        [Fact]
        public void TestModesWriteTheirFiles()
        {
            // Main returns here, so these test modes run without a message loop and write their
            // own files.
            MainForm.Main(new string[] { "--uicheck" });
            Assert.Equal("ui ok", File.ReadAllText(Path.Combine(Dir, "uicheck.txt")));
            MainForm.Main(new string[] { "--langtest" });
            string lang = File.ReadAllText(Path.Combine(Dir, "langtest.txt"));
            Assert.Contains("zh: title=BRAVEREX 显卡矿机 1.5 - Etchash | start=开始挖矿", lang);
            Assert.Contains("en: title=SyneVo 1.5 - Etchash | start=Start mining", lang);
            Assert.Contains("log-en=[Language switched to English.]", lang);
            Assert.Contains("status-en=Status: idle", lang);
            MainForm.Main(new string[] { "--selftest" });
            string self = File.ReadAllText(Path.Combine(Dir, "selftest.txt"));
            Assert.Contains("t-rex.exe exists=True", self);
            Assert.Contains("exit=0", self);
            Assert.Contains("stand-in device - no GPU here", self);
        }

        [Fact]
        public void BadWalletsShowABoxAndStartNothing()
        {
            Show();
            // Empty, containing a space, and wrong prefix; the empty wallet gets its own caption.
            string[] wallets = { "", "braverex1 abc", "other1abc" };
            string[] captions = { "提示", "地址格式", "地址格式" };
            for (int i = 0; i < wallets.Length; i++)
            {
                Field<TextBox>("txtWallet").Text = wallets[i];
                Assert.Equal(captions[i], Answer(DialogResult.No, delegate { Field<Button>("btnStart").PerformClick(); }));
            }
            // No miner started and nothing saved for any of the three.
            Assert.Null(Field<Process>("miner"));
            Assert.False(File.Exists(SettingsPath));
        }

        [Fact]
        public void MissingMinerIsReported()
        {
            string exe = Path.Combine(Dir, "t-rex.exe");
            // Restored in finally so later tests still find t-rex.exe.
            File.Move(exe, exe + ".aside");
            try
            {
                Show();
                Field<TextBox>("txtWallet").Text = "braverex1abc";
                // The missing-miner box is answered with OK.
                Assert.Equal("错误", Answer(DialogResult.OK, delegate { Field<Button>("btnStart").PerformClick(); }));
                Assert.Null(Field<Process>("miner"));
                Field<Button>("btnCheck").PerformClick();
                Assert.Contains("找不到 t-rex.exe", Field<TextBox>("txtLog").Text);
                MainForm.Main(new string[] { "--selftest" });
                string self = File.ReadAllText(Path.Combine(Dir, "selftest.txt"));
                Assert.Contains("t-rex.exe exists=False", self);
                Assert.Contains("error=", self);
            }
            finally
            {
                File.Move(exe + ".aside", exe);
            }
        }

        [Fact]
        public void LogKeepsTheNewest1500Lines()
        {
            Show();
            MethodInfo append = typeof(MainForm).GetMethod("AppendLog", BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 1; i <= 2001; i++)
            {
                append.Invoke(form, new object[] { "line " + i });
            }

            // TrimEnd removes the trailing newline so Split yields no empty last element.
            string[] lines = Field<TextBox>("txtLog").Text.TrimEnd().Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(1500, lines.Length);
            Assert.Equal("line 2001", lines[lines.Length - 1]);
        }
    }
}
