/*
 * Runs a single window that starts an external mining executable for a wallet the user types,
 * streams that process's console output into a log box, and lets the user stop it or list GPU
 * devices. The form owns at most one child process, held in the miner field: the start handler
 * validates input and creates it, while StopMiner and the Exited callback each clear the field on
 * the UI thread, and whichever clears it disposes the process. Wallet, pool choice and interface
 * language persist in a key=value file beside the program; they are loaded once the controls exist
 * and saved on start, on language change and on close. The form's own labels and messages are
 * chosen through T, so ApplyLanguage can redraw the interface in Chinese or English. Main also has
 * three command-line test modes that write their results to text files instead of showing the
 * window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SyneVo
{
    /// <summary>
    /// Holds both the controls and the miner process lifecycle; apart from the output and exit
    /// callbacks, every member runs on the UI thread.
    /// </summary>
    public class MainForm : Form
    {
        private TextBox txtWallet;
        private ComboBox cmbPool;
        private ComboBox cmbLang;
        private Button btnStart;
        private Button btnStop;
        private Button btnCheck;
        private Label lblWallet;
        private Label lblPool;
        private Label lblStatus;
        private Label lblBanner;
        private TextBox txtLog;

        /// <summary>
        /// Non-null exactly while the form owns a started process, so several handlers use it as
        /// the "is running" test.
        /// </summary>
        private Process miner;
        /// <summary>
        /// Directory of the running program; the miner executable and the settings file are both
        /// resolved against it, not against the current working directory.
        /// </summary>
        private readonly string baseDir;
        private readonly string settingsPath;
        private bool isEnglish = false;              // 当前语言：false=中文，true=English
        private int currentPort;                     // 当前运行的端口（运行后不随下拉框变）
        /// <summary>
        /// Starts as Idle and becomes Running or Stopped; nothing sets it back to Idle, so after
        /// the first run the status shows either running or stopped.
        /// </summary>
        private RunState state = RunState.Idle;

        public MainForm()
        {
            baseDir = AppDomain.CurrentDomain.BaseDirectory;
            settingsPath = Path.Combine(baseDir, "settings.ini");

            // Controls must exist before LoadSettings writes the wallet, pool and language into
            // them.
            BuildUi();
            LoadSettings();
            // Redraws every label in the language LoadSettings chose and moves the language box to
            // match.
            ApplyLanguage();

            // Subscribed only after loading, so the selection set by LoadSettings or ApplyLanguage
            // does not save settings or log anything during construction.
            cmbLang.SelectedIndexChanged += delegate
            {
                bool en = cmbLang.SelectedIndex == 1;
                // ApplyLanguage sets this box to match isEnglish, so when the handler runs because
                // of that, the guard fails and no repeat save or log line follows.
                if (en != isEnglish)
                {
                    isEnglish = en;
                    ApplyLanguage();
                    SaveSettings();
                    // isEnglish has already changed, so T picks the message in the newly chosen
                    // language, e.g. choosing English logs "Language switched to English.".
                    AppendLog(T("语言已切换为中文。", "Language switched to English."));
                }
            };
        }

        /// <summary>
        /// Returns the English text when isEnglish is true and the Chinese text otherwise; both
        /// strings are built even though only one is used.
        /// </summary>
        private string T(string zh, string en)
        {
            return isEnglish ? en : zh;
        }

        /// <summary>
        /// Lays out fixed pixel bounds on a non-resizable form; most texts set here are replaced
        /// straight away by ApplyLanguage.
        /// </summary>
        private void BuildUi()
        {
            Text = "SyneVo 1.5 - Etchash";
            ClientSize = new Size(660, 640);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9F);

            cmbLang = new ComboBox();
            cmbLang.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbLang.SetBounds(540, 12, 106, 24);
            cmbLang.Items.Add("中文");
            cmbLang.Items.Add("English");
            // Index 0 means Chinese and 1 means English, matching the isEnglish tests in the
            // change handler and in ApplyLanguage.
            cmbLang.SelectedIndex = 0;
            Controls.Add(cmbLang);

            lblWallet = new Label();
            lblWallet.Text = "钱包地址";
            lblWallet.SetBounds(14, 46, 70, 22);
            Controls.Add(lblWallet);
            txtWallet = new TextBox();
            txtWallet.SetBounds(92, 44, 554, 24);
            Controls.Add(txtWallet);

            lblPool = new Label();
            lblPool.Text = "挖什么";
            lblPool.SetBounds(14, 82, 70, 22);
            Controls.Add(lblPool);
            cmbPool = new ComboBox();
            cmbPool.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPool.SetBounds(92, 80, 380, 24);
            cmbPool.Items.Add("Etchash PPLNS");
            cmbPool.Items.Add("Etchash SOLO");
            // Index 0 maps to port 13333 and index 1 to port 13334 in BtnStart_Click;
            // ApplyLanguage rebuilds these items in the same order.
            cmbPool.SelectedIndex = 0;
            Controls.Add(cmbPool);

            btnStart = new Button();
            btnStart.Text = "开始挖矿";
            btnStart.SetBounds(92, 116, 110, 32);
            btnStart.Click += new EventHandler(BtnStart_Click);
            Controls.Add(btnStart);

            btnStop = new Button();
            btnStop.Text = "停止";
            btnStop.SetBounds(214, 116, 90, 32);
            // Stop stays disabled until a process has actually started.
            btnStop.Enabled = false;
            btnStop.Click += new EventHandler(BtnStop_Click);
            Controls.Add(btnStop);

            btnCheck = new Button();
            btnCheck.Text = "检查显卡";
            btnCheck.SetBounds(316, 116, 100, 32);
            btnCheck.Click += new EventHandler(BtnCheck_Click);
            Controls.Add(btnCheck);

            lblStatus = new Label();
            lblStatus.Text = "";
            lblStatus.SetBounds(14, 158, 630, 22);
            Controls.Add(lblStatus);

            lblBanner = new Label();
            lblBanner.Text = "";
            lblBanner.SetBounds(14, 184, 632, 58);
            lblBanner.ForeColor = Color.DimGray;
            Controls.Add(lblBanner);

            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Both;
            txtLog.WordWrap = false;
            txtLog.SetBounds(14, 250, 632, 358);
            txtLog.Font = new Font("Consolas", 8.5F);
            txtLog.BackColor = Color.White;
            Controls.Add(txtLog);
        }

        // 切换界面语言
        private void ApplyLanguage()
        {
            Text = T("BRAVEREX 显卡矿机 1.5 - Etchash", "SyneVo 1.5 - Etchash");
            lblWallet.Text = T("钱包地址", "Wallet address");
            lblPool.Text = T("挖什么", "What to mine");

            // Items.Clear resets the selection to -1, so the pool choice is saved first and
            // restored afterwards, falling back to 0 if nothing was selected.
            int idx = cmbPool.SelectedIndex;
            cmbPool.Items.Clear();
            cmbPool.Items.Add(T("Etchash PPLNS（端口 13333，0.5% 费）", "Etchash PPLNS (port 13333, 0.5% fee)"));
            cmbPool.Items.Add(T("Etchash SOLO（端口 13334，0.5% 费）", "Etchash SOLO (port 13334, 0.5% fee)"));
            cmbPool.SelectedIndex = idx < 0 ? 0 : idx;

            btnStart.Text = T("开始挖矿", "Start mining");
            btnStop.Text = T("停止", "Stop");
            btnCheck.Text = T("检查显卡", "Check GPU");
            lblBanner.Text = T(
                "BRAVEREX 显卡矿机 1.0 - Etchash / T-Rex\r\n" +
                "填好钱包地址，选择池子，点“开始挖矿”。\r\n" +
                "Etchash 在区块高度 21,000 激活（预计 2026-11-01 中午）；之前连上会等待，开池后自动开始。",
                "SyneVo 1.0 - Etchash / T-Rex\r\n" +
                "Enter your wallet address, choose a pool, then click Start mining.\r\n" +
                "Etchash activates at block 21,000 (expected 2026-11-01 noon UTC+8); before that the miner waits and starts automatically.");

            int wanted = isEnglish ? 1 : 0;
            // Only writes the index when it differs; the change handler then sees no language
            // change and does nothing.
            if (cmbLang.SelectedIndex != wanted) cmbLang.SelectedIndex = wanted;
            // Status text is language-dependent, so it is redrawn along with the labels.
            RenderStatus();
        }

        private void RenderStatus()
        {
            // currentPort is shown only while Running; it keeps the port used at start even if the
            // pool box changes later.
            if (state == RunState.Running)
            {
                lblStatus.Text = T("状态：运行中（端口 " + currentPort + "）", "Status: running (port " + currentPort + ")");
            }
            else if (state == RunState.Stopped)
            {
                lblStatus.Text = T("状态：已停止", "Status: stopped");
            }
            else
            {
                lblStatus.Text = T("状态：未运行", "Status: idle");
            }
        }

        /// <summary>
        /// Called from the UI thread and from the process output threads; calls from other threads
        /// are queued back onto the UI thread and the call returns at once.
        /// </summary>
        private void AppendLog(string text)
        {
            if (txtLog.IsDisposed) return;
            if (txtLog.InvokeRequired)
            {
                // BeginInvoke rather than Invoke, so the output reader thread does not wait for
                // the UI thread to be free.
                txtLog.BeginInvoke(new Action<string>(AppendLog), text);
                return;
            }
            txtLog.AppendText(text + Environment.NewLine);
            // Once the box holds more than 2000 lines it is cut to the newest 1500; with 2001
            // lines, copying starts at index 501 and keeps indexes 501 to 2000.
            if (txtLog.Lines.Length > 2000)
            {
                string[] all = txtLog.Lines;
                string[] keep = new string[1500];
                Array.Copy(all, all.Length - 1500, keep, 0, 1500);
                txtLog.Text = string.Join(Environment.NewLine, keep);
            }
            // Moves the caret to the end so the newest output stays in view after appending or
            // trimming.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
        }

        private void BtnStart_Click(object sender, EventArgs e)
        {
            // Only one process is allowed; a second click while one is owned just logs a note.
            if (miner != null)
            {
                AppendLog(T("已经在运行。", "Already running."));
                return;
            }
            string wallet = txtWallet.Text.Trim();
            if (wallet.Length == 0)
            {
                MessageBox.Show(this, T("请先填写钱包地址（braverex1 开头）。", "Please enter your wallet address (starts with braverex1)."),
                                T("提示", "Notice"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The wallet is pasted into a single argument string, so a space, tab or quote would
            // split or break the arguments passed to the miner.
            if (wallet.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0)
            {
                MessageBox.Show(this, T("钱包地址不能包含空格或引号。", "The wallet address must not contain spaces or quotes."),
                                T("地址格式", "Address format"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A different prefix is only a warning; answering Yes continues with the address as
            // typed.
            if (!wallet.StartsWith("braverex1", StringComparison.OrdinalIgnoreCase))
            {
                DialogResult r = MessageBox.Show(this, T("这个地址不是 braverex1 开头，矿池可能拒绝。仍然继续？", "This address does not start with braverex1; the pool may reject it. Continue?"),
                                T("地址格式", "Address format"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return;
            }

            string exe = Path.Combine(baseDir, "t-rex.exe");
            if (!File.Exists(exe))
            {
                MessageBox.Show(this, T("找不到 t-rex.exe，请把它放在本程序同一个文件夹。", "t-rex.exe was not found next to this program."),
                                T("错误", "Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Any selection other than index 1, including -1, uses the PPLNS port 13333.
            int port = (cmbPool.SelectedIndex == 1) ? 13334 : 13333;
            // The worker name is appended to the wallet after a dot, e.g. wallet "braverex1abc" on
            // machine "PC1" gives "-u braverex1abc.PC1".
            string worker = Environment.MachineName;
            string args = "-a etchash -o stratum+tcp://203.0.113.10:" + port +
                          " -u " + wallet + "." + worker + " -p x" +
                          " --nonce-start 1 --nonce-range-size 134217728";

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exe;
            psi.Arguments = args;
            psi.WorkingDirectory = baseDir;
            // Shell execution must be off for output redirection, and CreateNoWindow hides the
            // miner's own console.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;

            try
            {
                miner = new Process();
                miner.StartInfo = psi;
                // Without this, Exited is never raised and the buttons would not reset when the
                // miner ends by itself.
                miner.EnableRaisingEvents = true;
                miner.OutputDataReceived += delegate(object s, DataReceivedEventArgs ev)
                {
                    // A null Data marks the end of the stream and is not logged.
                    if (ev.Data != null) AppendLog(ev.Data);
                };
                miner.ErrorDataReceived += delegate(object s, DataReceivedEventArgs ev)
                {
                    if (ev.Data != null) AppendLog(ev.Data);
                };
                miner.Exited += delegate(object s, EventArgs ev)
                {
                    // Passes the exact process that raised the event, so OnMinerExited can tell it
                    // apart from a newer one.
                    OnMinerExited(s as Process);
                };
                miner.Start();
                // Asynchronous reading can begin only after Start; both streams feed AppendLog on
                // background threads.
                miner.BeginOutputReadLine();
                miner.BeginErrorReadLine();

                // Settings are saved only once the process has started, so a failed start does not
                // change the saved file.
                SaveSettings();
                AppendLog(args);
                btnStart.Enabled = false;
                btnStop.Enabled = true;
                state = RunState.Running;
                currentPort = port;
                RenderStatus();
            }
            catch (Exception ex)
            {
                AppendLog(T("启动失败: ", "start failed: ") + ex.Message);
                MessageBox.Show(this, T("启动失败: ", "start failed: ") + ex.Message,
                                T("错误", "Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The field was assigned before Start threw, so it is cleared to let a later click
                // try again.
                miner = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; returns early if the form is disposed or has no window
        /// handle, because BeginInvoke needs one.
        /// </summary>
        private void OnMinerExited(Process exited)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                this.BeginInvoke(new Action(delegate
                {
                    // A late callback from a miner that StopMiner already took leaves the form,
                    // and any miner started since, alone.
                    if (miner != exited) return;
                    btnStart.Enabled = true;
                    btnStop.Enabled = false;
                    state = RunState.Stopped;
                    RenderStatus();
                    // Takes the process and clears the field in one step on the UI thread.
                    Process p = miner;
                    miner = null;
                    if (p != null)
                    {
                        // The field is cleared before Dispose, so neither this callback nor
                        // StopMiner sees this process again.
                        try { p.Dispose(); } catch (Exception) { }
                    }
                }));
            }
            catch (Exception)
            {
                // 窗口已关闭则忽略
            }
        }

        /// <summary>
        /// Runs on the UI thread from the Stop button and from closing; it sets the buttons and
        /// status to stopped even when no process was owned.
        /// </summary>
        private void StopMiner()
        {
            // The field is cleared before Kill, so the Exited callback that Kill triggers no
            // longer finds its process there and leaves disposal to this method.
            Process p = miner;
            miner = null;
            if (p != null)
            {
                try
                {
                    // Kill can still fail if the process ends between the check and the call, so
                    // its exception is ignored and disposal still happens.
                    if (!p.HasExited) p.Kill();
                }
                catch (Exception) { }
                try { p.Dispose(); } catch (Exception) { }
            }
            btnStart.Enabled = true;
            btnStop.Enabled = false;
            state = RunState.Stopped;
            RenderStatus();
        }

        private void BtnStop_Click(object sender, EventArgs e)
        {
            // Nothing to stop when no process is owned, e.g. after it already exited on its own.
            if (miner == null) return;
            StopMiner();
        }

        /// <summary>
        /// Runs the executable synchronously on the UI thread with a device-listing argument, so
        /// the window does not respond until the output has been read.
        /// </summary>
        private void BtnCheck_Click(object sender, EventArgs e)
        {
            string exe = Path.Combine(baseDir, "t-rex.exe");
            if (!File.Exists(exe))
            {
                AppendLog(T("找不到 t-rex.exe", "t-rex.exe not found"));
                return;
            }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.Arguments = "--devices-info";
                psi.WorkingDirectory = baseDir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // Both streams are read to the end before waiting; WaitForExit(8000) then
                    // waits at most 8 seconds for the process to exit.
                    string stdout = p.StandardOutput.ReadToEnd();
                    string stderr = p.StandardError.ReadToEnd();
                    p.WaitForExit(8000);
                    if (stdout.Length > 0) AppendLog(stdout.TrimEnd());
                    if (stderr.Length > 0) AppendLog(stderr.TrimEnd());
                }
            }
            catch (Exception ex)
            {
                AppendLog(T("检查失败: ", "check failed: ") + ex.Message);
            }
        }

        /// <summary>
        /// A missing file leaves the defaults from BuildUi; any read error is ignored, and settings
        /// already applied before the error stay in place.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(settingsPath)) return;
                string[] lines = File.ReadAllLines(settingsPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    int eq = lines[i].IndexOf('=');
                    // Skips lines with no '=' and lines whose key would be empty; later lines with
                    // the same key overwrite earlier ones, and unknown keys are ignored.
                    if (eq <= 0) continue;
                    string k = lines[i].Substring(0, eq).Trim();
                    string v = lines[i].Substring(eq + 1).Trim();
                    if (k == "wallet") txtWallet.Text = v;
                    else if (k == "pool")
                    {
                        // Only "solo" selects the second pool; any other value, including an empty
                        // one, selects PPLNS.
                        if (v == "solo") cmbPool.SelectedIndex = 1; else cmbPool.SelectedIndex = 0;
                    }
                    else if (k == "lang")
                    {
                        // Only "en" turns English on; any other value means Chinese. The change
                        // handler is not subscribed yet, so this does not save or log.
                        isEnglish = (v == "en");
                        cmbLang.SelectedIndex = isEnglish ? 1 : 0;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rewrites the whole file with exactly three keys in the format LoadSettings parses; write
        /// errors are ignored.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                string pool = (cmbPool.SelectedIndex == 1) ? "solo" : "pplns";
                string lang = isEnglish ? "en" : "zh";
                File.WriteAllText(settingsPath,
                    "wallet=" + txtWallet.Text.Trim() + Environment.NewLine +
                    "pool=" + pool + Environment.NewLine +
                    "lang=" + lang + Environment.NewLine);
            }
            catch (Exception) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Saves before asking, so the settings are written even if the user then cancels
            // closing.
            SaveSettings();
            if (miner != null)
            {
                DialogResult r = MessageBox.Show(this,
                    T("矿机还在运行，退出会停止挖矿。确定退出？", "The miner is running. Quit and stop mining?"),
                    T("确认", "Confirm"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes)
                {
                    // Cancelling keeps both the form and the miner running.
                    e.Cancel = true;
                    return;
                }
                // Kills the miner before the form goes away; the field is already cleared, so a
                // late Exited callback does nothing.
                StopMiner();
            }
            base.OnFormClosing(e);
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Only the first argument is checked; each test mode writes a text file next to the
            // program and returns without running a message loop.
            if (args != null && args.Length > 0 && args[0] == "--selftest")
            {
                RunSelfTest();
                return;
            }
            if (args != null && args.Length > 0 && args[0] == "--uicheck")
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                try
                {
                    // Builds and disposes the form without showing it, which only checks that
                    // construction succeeds.
                    using (MainForm f = new MainForm())
                    {
                        // 仅构建界面，不显示
                    }
                    File.WriteAllText(Path.Combine(dir, "uicheck.txt"), "ui ok");
                }
                catch (Exception ex)
                {
                    File.WriteAllText(Path.Combine(dir, "uicheck.txt"), "ui error: " + ex);
                }
                return;
            }
            if (args != null && args.Length > 0 && args[0] == "--langtest")
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                StringBuilder sb = new StringBuilder();
                try
                {
                    using (MainForm f = new MainForm())
                    {
                        sb.AppendLine("zh: title=" + f.Text + " | start=" + f.btnStart.Text + " | wallet=" + f.lblWallet.Text + " | banner=" + f.lblBanner.Text.Replace("\r\n", " / "));
                        // Changing the index raises the language handler, which redraws the
                        // labels, logs a message and saves settings. If the loaded language is
                        // already English, nothing changes and the log line stays empty.
                        f.cmbLang.SelectedIndex = 1;
                        sb.AppendLine("en: title=" + f.Text + " | start=" + f.btnStart.Text + " | wallet=" + f.lblWallet.Text + " | banner=" + f.lblBanner.Text.Replace("\r\n", " / "));
                        sb.AppendLine("log-en=[" + f.txtLog.Text.Replace("\r\n", " / ").Trim() + "]");
                        sb.AppendLine("status-en=" + f.lblStatus.Text);
                        // Switching back also saves settings, so this test leaves the settings
                        // file set to Chinese whenever the English switch happened.
                        f.cmbLang.SelectedIndex = 0;
                        sb.AppendLine("back: start=" + f.btnStart.Text + " | wallet=" + f.lblWallet.Text);
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine("error: " + ex);
                }
                File.WriteAllText(Path.Combine(dir, "langtest.txt"), sb.ToString());
                return;
            }
            // Normal start: runs the message loop until the main form closes.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Runs the device listing outside the window and writes base directory, file existence,
        /// exit code and both output streams to selftest.txt. If the executable is missing, Start
        /// throws and only the error line is added.
        /// </summary>
        private static void RunSelfTest()
        {
            StringBuilder sb = new StringBuilder();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string exe = Path.Combine(dir, "t-rex.exe");
            sb.AppendLine("baseDir=" + dir);
            sb.AppendLine("t-rex.exe exists=" + File.Exists(exe));
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.Arguments = "--devices-info";
                psi.WorkingDirectory = dir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    string stdout = p.StandardOutput.ReadToEnd();
                    string stderr = p.StandardError.ReadToEnd();
                    p.WaitForExit(8000);
                    // Read after waiting at most 8 seconds for the process to exit.
                    sb.AppendLine("exit=" + p.ExitCode);
                    sb.AppendLine("stdout=" + stdout.Trim());
                    sb.AppendLine("stderr=" + stderr.Trim());
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("error=" + ex.Message);
            }
            File.WriteAllText(Path.Combine(dir, "selftest.txt"), sb.ToString());
        }

        private enum RunState
        {
            Idle = 0,
            Running = 1,
            Stopped = 2
        }
    }
}
