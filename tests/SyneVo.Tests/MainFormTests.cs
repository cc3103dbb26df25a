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
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string SettingsPath = Path.Combine(Dir, "settings.ini");
        private MainForm form;

        public MainFormTests()
        {
            File.Delete(SettingsPath);
        }

        public void Dispose()
        {
            if (form != null && !form.IsDisposed)
            {
                Process p = Field<Process>(form, "miner");
                if (p != null && !p.HasExited) p.Kill();
                form.Dispose();
            }
        }

        private MainForm Show()
        {
            form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Pumps events until done() holds or five seconds pass; returns done().
        /// </summary>
        private static bool PumpUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return done();
        }

        [Fact]
        public void StartMiningRunsTheMinerWithWalletAndPool()
        {
            Show();
            Field<TextBox>(form, "txtWallet").Text = "braverex1abc";
            Field<ComboBox>(form, "cmbPool").SelectedIndex = 1;
            Field<Button>(form, "btnStart").PerformClick();
            TextBox log = Field<TextBox>(form, "txtLog");

            Assert.True(PumpUntil(delegate { return log.Text.Contains("nonce range size: 134217728"); }), log.Text);
            Assert.Contains("pool: stratum+tcp://203.0.113.10:13334", log.Text);
            Assert.Contains("user: braverex1abc." + Environment.MachineName, log.Text);
            Assert.Contains("13334", Field<Label>(form, "lblStatus").Text);
            string settings = File.ReadAllText(SettingsPath);
            Assert.Contains("wallet=braverex1abc", settings);
            Assert.Contains("pool=solo", settings);
            Field<Button>(form, "btnStop").PerformClick();
        }
    }
}
