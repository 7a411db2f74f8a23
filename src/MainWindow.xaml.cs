/*
 * Builds SCP session options from the view model's four address parts and from App.config
 * credentials, and passes two such sets to view-model tasks through RunJob for each button.
 * Browse_Click stores the chosen path in a field that Transfer and Update read later. The
 * constructor sets DataContext before starting the timer and reading the hash, and only then
 * appends the version to the title.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinSCP;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using TeldeRa.ViewModels;

namespace TeldeRa
{
    /// <summary>
    /// Main window: it creates the view model, binds to it, and hands each button's job to it with
    /// the unit's address, type and the two credential sets from App.config.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel vm = new MainViewModel();
        /// <summary>
        /// Stays empty until a file is picked, and Transfer and Update pass it as it is, even when
        /// empty.
        /// </summary>
        private string file = "";

        public MainWindow()
        {
            InitializeComponent();
            DataContext = vm;
            vm.InitTimerInstance();
            vm.ImportGitHash();
            // This runs after ImportGitHash, because gitVersion is read from the view model at
            // this point.
            Title += " " + vm.gitVersion;
        }

        private String UnitType
        {
            get
            {
                return UnitTypeBox.Text;
            }
        }

        private String RedisCommand
        {
            get
            {
                return "redis-cli " + RedisCommandBox.Text;
            }
        }

        private SessionOptions Options(string userKey, string passwordKey)
        {
            return new SessionOptions
            {
                Protocol = Protocol.Scp,
                HostName = vm.IP1 + "." + vm.IP2 + "." + vm.IP3 + "." + vm.IP4,
                UserName = ConfigurationManager.AppSettings[userKey] ?? "",
                Password = ConfigurationManager.AppSettings[passwordKey] ?? "",
                GiveUpSecurityAndAcceptAnySshHostKey = true
            };
        }

        /// <summary>
        /// Runs one job unless another is busy. wrapWait turns the spinner for jobs that set no
        /// WaitState of their own. What the job lets out clears WaitState and is shown to the user.
        /// </summary>
        private async void RunJob(Func<SessionOptions, SessionOptions, Task> job, Boolean wrapWait)
        {
            if (vm.CheckState())
            {
                return;
            }
            try
            {
                if (wrapWait)
                {
                    vm.setWait(true);
                }
                // Both option sets are built when the job starts, from the address fields as they
                // are at that moment.
                await job(Options("User", "Password"), Options("User2", "Password2"));
                if (wrapWait)
                {
                    vm.setWait(false);
                }
            }
            catch (Exception ex)
            {
                // This is cleared whatever wrapWait is, so jobs that set their own WaitState are
                // also reset when they fail.
                vm.setWait(false);
                MessageBox.Show(ex.Message + "\n\n", "Firmware Updater error", MessageBoxButton.OK);
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            if (dialog.ShowDialog() == true)
            {
                file = dialog.FileName;
                FilePathText.Text = file;
            }
        }

        private void Transfer_Click(object sender, RoutedEventArgs e)
        {
            RunJob((options, options2) => vm.TransferTaskAsync(options, file, UnitType, options2), false);
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is null when the box is indeterminate, so both unchecked and indeterminate
            // give no flag.
            String forceFlag = OverrideBox.IsChecked == true ? "-F " : "";
            RunJob((options, options2) => vm.UpdateTaskAsync(options, file, UnitType, options2, forceFlag), false);
        }

        private void Reboot_Click(object sender, RoutedEventArgs e)
        {
            RunJob((options, options2) => vm.RebootTaskAsync(options, UnitType, options2), true);
        }

        private void StopSBD_Click(object sender, RoutedEventArgs e)
        {
            // As with the override box, a null IsChecked counts as false here.
            RunJob((options, options2) => vm.StopSBDTaskAsync(options, UnitType, OldFirmwareBox.IsChecked == true, options2), true);
        }

        private void StartSBD_Click(object sender, RoutedEventArgs e)
        {
            RunJob((options, options2) => vm.StartSBDTaskAsync(options, UnitType, OldFirmwareBox.IsChecked == true, options2), true);
        }

        // redis-cli with no arguments would wait for input, so an empty command box does nothing.
        private void RedisRead_Click(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrWhiteSpace(RedisCommandBox.Text))
            {
                // A read uses only the first credential set and passes the command again with a
                // trailing newline as the last argument.
                RunJob((options, options2) => vm.RedisTaskAsync(options, RedisCommand, false, RedisCommand + "\n"), true);
            }
        }

        private void RedisWrite_Click(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrWhiteSpace(RedisCommandBox.Text))
            {
                RunJob((options, options2) => vm.RedisWriteTaskAsync(options, RedisCommand, UnitType, options2), true);
            }
        }
    }

    /// <summary>
    /// A TextBox without a border, read-only and wrapping, so its text looks like a TextBlock but
    /// can still be selected.
    /// </summary>
    public class TextBlockEx : TextBox
    {
        public TextBlockEx()
        {
            BorderThickness = new Thickness(0.0);
            IsReadOnly = true;
            TextWrapping = TextWrapping.Wrap;
        }
    }
}
