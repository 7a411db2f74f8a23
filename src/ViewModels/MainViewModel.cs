/*
 * Drives a firmware-update screen. It checks four IP octet fields, uploads a file to a unit's
 * /tmp/ folder over WinSCP, and then installs it over SSH.NET. The install is either a full image
 * (sysupgrade for X1, fwtool for X3) or an opkg package. It can also stop or start the SBD
 * services, run Redis commands and reboot the unit. Every remote step writes its progress into
 * SCPText, which raises PropertyChanged for binding like the other properties. TransferTaskAsync
 * must succeed before UpdateTaskAsync, because the update reads the shared TransferResult that the
 * upload stores. WaitState is set by the tasks and read by a 0.1-second DispatcherTimer that spins
 * RotateAngle while work is pending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Renci.SshNet;
using WinSCP;
using System.Text.RegularExpressions;

namespace TeldeRa.ViewModels
{
    /// <summary>
    /// Nothing starts on construction. The owner must call InitTimerInstance to start the clock and
    /// spinner, and ImportGitHash to fill gitVersion.
    /// </summary>
    class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Set true by the transfer and update tasks while remote work runs, and false when it
        /// ends. It is written from thread-pool threads inside Task.Run and read by UpdateClock and
        /// CheckState.
        /// </summary>
        public Boolean WaitState;
        /// <summary>
        /// Reset to false at the start of TransferTaskAsync and set true only once PutFiles has
        /// returned a result. It stays false when the upload throws.
        /// </summary>
        public Boolean TransferComplete;
        /// <summary>
        /// Cleared at the start of UpdateTaskAsync. It is set true only on the full-image path
        /// after success or a reported failure. It stays false on the downgrade break and on the
        /// .ipk path, which never sets it.
        /// </summary>
        public Boolean UpdateComplete;
        DateTime _displayTime;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Empty until ImportGitHash finds the embedded version resource, and stays empty if that
        /// resource is absent.
        /// </summary>
        public string gitVersion = string.Empty;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name, so setters call
        /// this with no argument. The event is raised on whichever thread runs the setter,
        /// including the thread-pool threads used by the task methods.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Refreshed every 0.1 s by UpdateClock. Each set raises PropertyChanged even when the
        /// value is unchanged.
        /// </summary>
        public DateTime DisplayTime
        {
            get
            {
                return _displayTime;

            }
            set
            {
                _displayTime = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Created with the view model but idle until InitTimerInstance sets its interval, hooks
        /// Tick and starts it.
        /// </summary>
        private readonly DispatcherTimer _clockTimer = new DispatcherTimer();

        /// <summary>
        /// Each octet is kept as the exact string the user typed, once it parses to a number from 0
        /// to 999. Rejected input leaves the old value in place.
        /// </summary>
        private string _ip1;
        private string _ip2;
        private string _ip3;
        private string _ip4;
        /// <summary>
        /// The running log shown to the user. The task methods both replace it and append to it.
        /// </summary>
        private string _scpText;
        private string _scpReturnStatus;
        private string _opkgReturnStatus;

        /// <summary>
        /// Int32.Parse throws on null, empty, non-numeric or out-of-Int32 text, which lands in the
        /// catch and shows the integers-only box. Parsed values outside the range show the range
        /// box instead. In both cases the field is unchanged and no notification is raised. Parse
        /// accepts surrounding spaces and a sign, so ' 12 ' is stored as typed, while '-1' parses
        /// but fails the range test.
        /// </summary>
        public string IP1
        {
            get
            {
                return _ip1;
            }
            set
            {
                try
                {
                    int user_entry = Int32.Parse(value);
                    // Three-digit values up to 999 pass this test; for example '300' is stored.
                    if (CheckIPField(user_entry))
                    {
                        _ip1 = value;
                        OnPropertyChanged();
                        Console.WriteLine("IP1 Property Changed: " + IP1);
                    }
                    else
                    {
                        MessageBox.Show("IP address must consist of integers between 0-999! ." + "\n\n", "IP Address Error!", MessageBoxButton.OK);
                    }
                }
                catch
                {
                    MessageBox.Show("IP address must consist of integers only." + "\n\n", "IP Address Error!", MessageBoxButton.OK);
                }
            }
        }
        /// <summary>
        /// Same parse-then-range rules as IP1, applied to the second field.
        /// </summary>
        public string IP2
        {
            get
            {
                return _ip2;
            }
            set
            {
                try
                {
                    int user_entry = Int32.Parse(value);
                    if (CheckIPField(user_entry))
                    {
                        _ip2 = value;
                        OnPropertyChanged();
                        Console.WriteLine("IP2 Property Changed: " + IP2);
                    }
                    else
                    {
                        MessageBox.Show("IP address must consist of integers between 0-999! ." + "\n\n", "IP Address Error!", MessageBoxButton.OK);
                    }
                }
                catch
                {
                    MessageBox.Show("IP address must consist of integers only." + "\n\n", "IP Address Error!", MessageBoxButton.OK);
                }
            }
        }
        /// <summary>
        /// Same parse-then-range rules as IP1, applied to the third field.
        /// </summary>
        public string IP3
        {
            get
            {
                return _ip3;
            }
            set
            {
                try
                {
                    int user_entry = Int32.Parse(value);
                    if (CheckIPField(user_entry))
                    {
                        _ip3 = value;
                        OnPropertyChanged();
                        Console.WriteLine("IP3 Property Changed: " + IP3);
                    }
                    else
                    {
                        MessageBox.Show("IP address must consist of integers between 0-999! ." + "\n\n", "IP Address Error!", MessageBoxButton.OK);
                    }
                }
                catch
                {
                    MessageBox.Show("IP address must consist of integers only." + "\n\n", "IP Address Error!", MessageBoxButton.OK);
                }
            }
        }
        /// <summary>
        /// Same parse-then-range rules as IP1, applied to the fourth field.
        /// </summary>
        public string IP4
        {
            get
            {
                return _ip4;
            }
            set
            {
                try
                {
                    int user_entry = Int32.Parse(value);
                    if (CheckIPField(user_entry))
                    {
                        _ip4 = value;
                        OnPropertyChanged();
                        Console.WriteLine("IP4 Property Changed: " + IP4);
                    }
                    else
                    {
                        MessageBox.Show("IP address must consist of integers between 0-999! ." + "\n\n", "IP Address Error!", MessageBoxButton.OK);
                    }
                }
                catch
                {
                    MessageBox.Show("IP address must consist of integers only." + "\n\n", "IP Address Error!", MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Every set, including each += append in the task methods, raises PropertyChanged and
        /// writes the whole log to the console. A long run therefore prints the growing text many
        /// times.
        /// </summary>
        public string SCPText
        {
            get
            {
                return _scpText;
            }
            set
            {
                _scpText = value;
                OnPropertyChanged();
                Console.WriteLine("Property Changed: " + SCPText);
            }
        }

        /// <summary>
        /// Short status line, set to 'Transfer successful!' after an upload or 'Update Starting!'
        /// before an image update.
        /// </summary>
        public string SCPReturnStatus
        {
            get
            {
                return _scpReturnStatus;
            }
            set
            {
                _scpReturnStatus = value;
                OnPropertyChanged();
                Console.WriteLine("Property Changed: "+SCPReturnStatus);
            }
        }

        /// <summary>
        /// Short result line, set when an image update is initiated or a patch installs.
        /// </summary>
        public string OPKGReturnStatus
        {
            get
            {
                return _opkgReturnStatus;
            }
            set
            {
                _opkgReturnStatus = value;
                OnPropertyChanged();
                Console.WriteLine("Property Changed: " + OPKGReturnStatus);
            }
        }

        /// <summary>
        /// Returns WaitState as is, so callers can ask whether a remote task is still running.
        /// </summary>
        public Boolean CheckState()
        {
            if (WaitState == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Values below 0 or above 999 are rejected.
        /// </summary>
        private bool CheckIPField(int user_entry)
        {
            // A bare range test; the setters have already parsed the text to an int before calling
            // it.
            if (user_entry < 0 || user_entry > 999)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Remote upload directory. The trailing slash lets file names be appended directly;
        /// UpdateTaskAsync strips it for the sync commands.
        /// </summary>
        string base_folder = @"/tmp/";
        /// <summary>
        /// Result of the last upload, stored by TransferTaskAsync and read by UpdateTaskAsync. It
        /// stays null until a PutFiles call returns. An upload that throws before PutFiles leaves
        /// the previous run's value in place.
        /// </summary>
        public TransferOperationResult TransferResult;

        private double rotateAngle;
        /// <summary>
        /// The private setter raises PropertyChanged only on a real change, so repeated resets to 0
        /// while idle do not notify.
        /// </summary>
        public double RotateAngle
        {
            get => rotateAngle;
            private set
            {
                if (value != rotateAngle)
                {
                    rotateAngle = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// At 5 degrees per 0.1-second tick the angle grows 50 degrees a second, one full turn
        /// every 7.2 seconds. It is not wrapped at 360 and snaps back to 0 on the first tick after
        /// WaitState clears.
        /// </summary>
        private void UpdateClock()
        {
            DisplayTime = DateTime.Now;
            if (WaitState)
            {
                RotateAngle += 5;
            }
            else
            {
                RotateAngle = 0;
            }
        }
        /// <summary>
        /// Call once: each call adds another Tick handler, so a second call would run UpdateClock
        /// twice per tick. DispatcherTimer raises Tick on the dispatcher of the thread that created
        /// it, so UpdateClock runs on that thread.
        /// </summary>
        public void InitTimerInstance()
        {
            _clockTimer.Interval = TimeSpan.FromSeconds(0.1);
            _clockTimer.Tick += (sender, args) => UpdateClock();
            _clockTimer.Start();
        }
        /// <summary>
        /// Reads the version text embedded in this assembly under a fixed resource name and drops
        /// trailing CR and LF characters, so the value is a single line. A missing resource leaves
        /// gitVersion unchanged.
        /// </summary>
        public void ImportGitHash()
        { 
            var assembly = Assembly.GetExecutingAssembly();
            var resources = assembly.GetManifestResourceNames();
            var stream = assembly.GetManifestResourceStream("FirmwareUpdaterUI.version.txt");
            if (stream != null)
            {
                using (var reader = new StreamReader(stream))
                {
                    gitVersion = reader.ReadToEnd();
                    gitVersion = gitVersion.TrimEnd('\r', '\n');
                }
            }
            Console.WriteLine("Resources: " + resources?.ToString());
        }

        /// <summary>
        /// Sets WaitState directly; UpdateClock picks up the change on its next tick.
        /// </summary>
        public void setWait(bool state)
        {
            WaitState = state;
        }

        /// <summary>
        /// Wraps the value in single quotes for a POSIX shell, turning each embedded quote into
        /// '\'' (close, escaped quote, reopen). For example, it's becomes 'it'\''s', and null
        /// becomes ''.
        /// </summary>
        private static string ShellQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Uploads file to /tmp/ on the unit through a WinSCP Session on a thread-pool thread,
        /// stores TransferResult for UpdateTaskAsync and writes progress to SCPText. It returns
        /// true only when PutFiles reports success. Any exception inside the connect-and-upload
        /// block, including a refused login, is caught below, shown in a message box and turned
        /// into false rather than thrown.
        /// </summary>
        public async Task<bool> TransferTaskAsync(SessionOptions sessionOptions, string file, string unit_type, SessionOptions? sessionOptions2 = null)
            
        {
            TransferComplete = false;
            bool result = false ;
            // The lambda's return value is discarded. The result comes back through the captured
            // local, which the lambda assigns before it finishes.
            await Task.Run(() =>
            {
                Console.WriteLine("In transfer task!");
                using (var session = new Session())
                {
                    // Connect
                    try
                    {
                        // Set inside the worker so the spinner starts as soon as the session work
                        // begins.
                        WaitState = true;
                        TransferComplete = false;
                        SCPText = "Firmware update in progress - "+DateTime.Now.ToString("yyyy-MM-dd THH:mm:sszzz\n");
                        SCPText += "Transferring file to unit...please wait...\n";
                        bool passed = true;
                        try
                        {
                            session.Open(sessionOptions);
                        }
                        catch (WinSCP.SessionRemoteException ex1)
                        {
                            passed = false;
                            // Only a refused login ('Access denied' in the exception text) with
                            // second options supplied triggers one retry using them. Any other
                            // open failure, or a failed retry, is rethrown and reaches the outer
                            // catch.
                            if ((ex1.ToString().Contains("Access denied")) && (sessionOptions2 != null))
                            {
                                try
                                {
                                    session.Open(sessionOptions2);
                                }
                                catch (WinSCP.SessionRemoteException ex2)
                                {
                                    throw ex2;
                                }
                                passed = true;
                            }
                            if (passed == false) { throw ex1; };
                        }
                        // Upload files
                        TransferOptions transferOptions = new TransferOptions();
                        transferOptions.TransferMode = TransferMode.Binary;

                        string serverFileName = Path.GetFileName(file);
                        // Normalizes the name the same way UpdateTaskAsync does, which relies on
                        // the two matching to find the uploaded file. A copy suffix like ' (2)' is
                        // removed and spaces become underscores, so 'my fw (1).img.gz' is uploaded
                        // as /tmp/my_fw.img.gz.
                        serverFileName = Regex.Replace(serverFileName, @" \(\d+\)", "");
                        serverFileName = serverFileName.Replace(" ", "_");
                        // Passing false for remove keeps the local file. Binary mode sends the
                        // bytes without line-ending conversion.
                        TransferResult = session.PutFiles(file, base_folder+serverFileName, false, transferOptions);
                        // Throw on any error
                        TransferResult.Check();
                        result = TransferResult.IsSuccess;
                        if (TransferResult.IsSuccess)
                        {
                            // Print results
                            SCPReturnStatus = "Transfer successful!";
                            SCPText += "Transfer to unit successful!\n\n";
                            // Transfers[0] is the single file put by this call. Its FileName is
                            // the local source path and Destination is the remote path.
                            SCPText += "File: " + TransferResult.Transfers[0].FileName + "\n";
                            SCPText += "Location on unit: " + TransferResult.Transfers[0].Destination + "\n\n";
                            WaitState = false;
                            TransferComplete = true;
                        }
                        else
                        {
                            SCPText += "Transfer to unit failed!" + "\n";
                            WaitState = false;
                            TransferComplete = true;
                        }
            }
            catch (Exception)
            {
                // WaitState is cleared but TransferComplete stays false. SCPText is replaced, so
                // earlier progress lines are dropped.
                WaitState = false;
                SCPText = "ERROR! - Transfer to unit failed!" + "\n";
                MessageBox.Show("Check IP address and update file location." + "\n\n", "Firmware Updater error", MessageBoxButton.OK);
            }
        }
                return result;
            });
            // Returns the value the worker set, which is false unless PutFiles succeeded.
            return result;
            
        }

        /// <summary>
        /// Runs one shell command over SSH.NET, reusing only host, user and password from the
        /// WinSCP options, and returns its trimmed stdout, or '' when there is none. When clear is
        /// true the log is emptied first. The output, prefixed with prompt (a null prompt adds
        /// nothing), is then appended to SCPText on the UI dispatcher. Connection and login errors
        /// are not caught and fault the returned task.
        /// </summary>
        public async Task<string?> RedisTaskAsync(SessionOptions sessionOptions, string cmd, Boolean clear, string? prompt=null)
        {
            
            //writes to the command prompt log
            if (clear) { SCPText = ""; }
            

            var response = await Task.Run(() =>
            {
                using (var client = new SshClient(sessionOptions.HostName, sessionOptions.UserName, sessionOptions.Password))
                {
                    client.Connect();

                    var cmdResp = client.RunCommand(cmd);
                    // Trim removes the trailing newline that shell commands print, so a one-line
                    // value can be compared directly.
                    return cmdResp.Result?.Trim() ?? "";
                }

            });
            // prompt goes only into the log line; the returned value is the bare response.
            string output = prompt + response;
                    // Update SCPText with the command's response
               Application.Current.Dispatcher.Invoke(() =>
               {
                    // Invoke blocks until the dispatcher thread has appended the text, so the log
                    // is updated before the method returns.
                    SCPText += output + "\n";
               });

                return response;

        }

        /// <summary>
        /// Replaces the log with a header, runs cmd once and appends its stdout. It returns true
        /// whenever the command ran, whatever its exit status or stderr. Connection errors fault
        /// the task instead.
        /// </summary>
        public async Task<Boolean> RedisWriteTaskAsync(SessionOptions sessionOptions, string cmd, String unit_type, SessionOptions? sessionOptions2 = null)
        {
            return await Task.Run(() =>
            {

                using var client = new SshClient(sessionOptions.HostName, sessionOptions.UserName, sessionOptions.Password);
                client.Connect();
                SCPText = "Writing Redis Information.\n" + "\n";

                var cmdResp = client.RunCommand(cmd);
                SCPText += cmdResp.Result;

                return true; //task completed.

            });

        }
        /// <summary>
        /// Replaces the log with a rebooting note and sends reboot. The returned true means only
        /// that the command was issued; any stdout received before the link drops is appended.
        /// </summary>
        public async Task<Boolean> RebootTaskAsync(SessionOptions sessionOptions, String unit_type, SessionOptions? sessionOptions2 = null)
        {
            return await Task.Run(() =>
            {

                using var client = new SshClient(sessionOptions.HostName, sessionOptions.UserName, sessionOptions.Password);
                client.Connect();
                SCPText = "Rebooting..\n" + "\n";

                var cmdResp = client.RunCommand("reboot");
                SCPText += cmdResp.Result;

                return true; //task completed.

            });

        }
        /// <summary>
        /// Runs a command with SSH.NET's CommandTimeout set, returns stdout and hands stderr back
        /// through error. Any exception Execute raises is not caught here and faults the calling
        /// task.
        /// </summary>
        private static string RunWithTimeout(SshClient client, string command, TimeSpan timeout, out string error)
        {
            // using disposes the command when the method returns, after stdout and stderr have
            // been read.
            using var cmd = client.CreateCommand(command);

            // This makes SshCommand stop waiting after X seconds
            cmd.CommandTimeout = timeout; // SSH.NET CommandTimeout is TimeSpan (seconds granularity)

            var output = cmd.Execute();
            error = cmd.Error;
            return output;
        }

        /// <summary>
        /// Disables SBD on the unit over one SSH session, in this order: stop the unit_mon and
        /// licence_man supervisor programs, delete queued sbd_msg:* Redis keys, rewrite supervisor
        /// settings so supervisord does not start or restart them, then record
        /// sbd_local_status=disabled with a timestamp in the iridium_info hash. Stopping and
        /// rewriting happen only when fw_old is true; the queue clear and Redis writes always run.
        /// Each step appends stdout, plus any stderr under an ERROR: line, to SCPText. The task
        /// returns true unless an exception ends it.
        /// </summary>
        public async Task<Boolean> StopSBDTaskAsync(SessionOptions sessionOptions, string unit_type, Boolean fw_old, SessionOptions? sessionOptions2 = null)
        {
            return await Task.Run(() =>
            {
                using (var client = new SshClient(sessionOptions.HostName, sessionOptions.UserName, sessionOptions.Password))
                {
                    client.Connect();
                    // --- Stop SBD processes ---
                    if (unit_type == "X1")
                    {
                        if (fw_old)
                        {
                            // The log is reset only on these fw_old branches. With fw_old false
                            // nothing clears SCPText, so the queue-clear output follows whatever
                            // the log already holds.
                            SCPText = "Stopping SBD processes..\n";
                            // '|| true' makes the remote command succeed even when the program is
                            // already stopped or unknown, so the sequence carries on. Any stderr
                            // still shows up in the log.
                            SCPText += RunWithTimeout(client, "supervisorctl stop unit_mon || true", TimeSpan.FromSeconds(20), out string stopErr1);
                            if (!string.IsNullOrWhiteSpace(stopErr1)) 
                                SCPText += "ERROR:\n" + stopErr1 + "\n";
                            
                            SCPText += RunWithTimeout(client, "supervisorctl stop licence_man || true", TimeSpan.FromSeconds(20), out string stopErr2);
                            if (!string.IsNullOrWhiteSpace(stopErr2)) 
                                SCPText += "ERROR:\n" + stopErr2 + "\n";
                            
                        }
                    }
                    else if (unit_type == "X3")
                    {
                        if (fw_old) 
                        {
                            SCPText = "Stopping SBD processes..\n";
                            // X3 runs supervisorctl through a login shell with PATH set
                            // explicitly, while the X1 branch calls it bare.
                            SCPText += RunWithTimeout(client,
                                "sh -lc 'export PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin:$PATH; supervisorctl stop unit_mon || true'",
                                TimeSpan.FromSeconds(20), out string stopErr1);
                            if (!string.IsNullOrWhiteSpace(stopErr1)) 
                                SCPText += "ERROR:\n" + stopErr1 + "\n";
                            
                            SCPText += RunWithTimeout(client,
                                "sh -lc 'export PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin:$PATH; supervisorctl stop licence_man || true'",
                                TimeSpan.FromSeconds(20), out string stopErr2);
                            if (!string.IsNullOrWhiteSpace(stopErr2)) 
                                SCPText += "ERROR:\n" + stopErr2 + "\n";
                            
                        }
                    }
                    // --- Clear SBD queue (limited time) ---
                    SCPText += "Clearing SBD queue..";
                    // Lists keys matching sbd_msg:* with SCAN, which walks the keyspace
                    // incrementally instead of blocking like KEYS, and pipes them to del. xargs -r
                    // skips del when no key matches. Del's reply is discarded, so only errors
                    // reach the log.
                    string clearQueueCmd = @"sh -c ""redis-cli --scan --pattern 'sbd_msg:*' | xargs -r redis-cli del >/dev/null; """;
                    SCPText += RunWithTimeout(client, clearQueueCmd, TimeSpan.FromSeconds(30), out string clearErr);
                    if (!string.IsNullOrWhiteSpace(clearErr)) 
                        SCPText += "ERROR:\n" + clearErr + "\n";
                    // --- Rewrite supervisor config to disabled ---
                    if (fw_old)
                    {
                        SCPText += "\nRewriting config to prevent process startup.\n";
                        if (unit_type == "X3") 
                        {
                            // For each supervisor config, prints MISSING:<path> and skips the file
                            // if it is absent; otherwise sed rewrites the file in place. The ^ and
                            // $ anchors mean only lines exactly equal to autostart=true or
                            // autorestart=true change, so a line with spaces around '=' is left as
                            // it is.
                            string rewriteCmd = @"sh -c 'for CFG in " +
                                "/home/root/application/usr/local/etc/supervisor/conf.d/licence_man.conf " +
                                "/home/root/application/usr/local/etc/supervisor/conf.d/unit_mon.conf; do " +
                                "  if [ ! -f \"$CFG\" ]; then echo MISSING:$CFG; continue; fi; " +
                                "  sed -i \"s/^autostart=true$/autostart=false/; s/^autorestart=true$/autorestart=false/\" \"$CFG\"; " +
                                "done;'";

                            SCPText += RunWithTimeout(client, rewriteCmd, TimeSpan.FromSeconds(30), out string rewriteErr);
                            
                            if (!string.IsNullOrWhiteSpace(rewriteErr)) 
                                SCPText += "ERROR:\n" + rewriteErr + "\n";
                            
                            // reread has supervisord read the edited config files. For X1 the
                            // reread runs inside the same sh command instead.
                            SCPText += RunWithTimeout(client,
                             "sh -lc 'export PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin:$PATH; supervisorctl reread || true'",
                            TimeSpan.FromSeconds(20), out string reloadErr);
                            
                            if (!string.IsNullOrWhiteSpace(reloadErr)) 
                                SCPText += "ERROR:\n" + reloadErr + "\n";
                            SCPText += "X3 SBD config rewritten with disable values.\n";

                        }
                        else if (unit_type == "X1")
                        {
                            // Same true-to-false edit for the X1 config files, with supervisorctl
                            // reread appended so both run in one SSH call.
                            string rewrite1Cmd =
                            @"sh -c 'for CFG in /home/root/application/usr/local/etc/supervisor/conf.d/licence_man.conf /home/root/application/usr/local/etc/supervisor/conf.d/unit_monitor.conf; do " +
                            @"  if [ ! -f ""$CFG"" ]; then echo MISSING:$CFG; continue; fi; " +
                            @"  sed -i ""s/^autostart=true$/autostart=false/; s/^autorestart=true$/autorestart=false/"" ""$CFG""; " +
                            @"done; supervisorctl reread'";

                            SCPText += RunWithTimeout(client, rewrite1Cmd, TimeSpan.FromSeconds(30), out string rewriteErr1);
                            if (!string.IsNullOrWhiteSpace(rewriteErr1)) SCPText += "ERROR:\n" + rewriteErr1 + "\n";



                            // 2) Patch the X1 startup script (remove service names from start lines)
                            string rewrite2Cmd = @"sh -c 'CFG=/home/root/application/usr/local/etc/supervisor/conf.d/service_switch.sh; " +
                                                @"if [ ! -f ""$CFG"" ]; then echo MISSING:$CFG; exit 0; fi; " +
                                                @"sed -i -e ""s/ licence_man / /g"" -e ""s/ unit_mon / /g"" ""$CFG""; " +
                                                @"sed -i -e ""s/  */ /g"" ""$CFG""; " +
                                                @"echo ""X1 SBD startup config rewritten""; '";

                            // The first sed deletes ' licence_man ' and ' unit_mon ' wherever each
                            // has a space on both sides; the second squeezes any run of spaces to
                            // one. A missing script prints MISSING and exits 0, leaving stderr
                            // empty. Example: 'supervisorctl start a licence_man b || true'
                            // becomes 'supervisorctl start a b || true'.
                            SCPText += RunWithTimeout(client, rewrite2Cmd, TimeSpan.FromSeconds(30), out string rewriteErr2);
                            if (!string.IsNullOrWhiteSpace(rewriteErr2)) 
                                SCPText += "ERROR:\n" + rewriteErr2 + "\n";

                            SCPText += "X1 SBD config rewritten with disable values.\n";
                        }
                    }

                    // --- Write Redis status ---
                    SCPText += "Writing Redis Information.\n";

                    // Only reports whether the iridium_info hash exists; the hset below creates it
                    // either way.
                    string IDCheckCmd = @"sh -c 'if [ ""$(redis-cli exists zalvirix:iridium_info)"" = ""1"" ]; then echo ""zalvirix:iridium_info key exists""; else echo ""zalvirix:iridium_info key not present""; fi'";
                    SCPText += RunWithTimeout(client, IDCheckCmd, TimeSpan.FromSeconds(30), out string IDvalueErr);
                    if (!string.IsNullOrWhiteSpace(IDvalueErr)) 
                        SCPText += "ERROR:\n" + IDvalueErr + "\n";
                    // HSET returns 1 when it adds a new field and 0 when it overwrites one, so the
                    // echoed text tells whether sbd_local_status was created or updated. The field
                    // is set to disabled in both cases.
                    string valueCmd = @"sh -c 'if [ ""$(redis-cli hset zalvirix:iridium_info sbd_local_status disabled)"" = ""1"" ]; then " +
                        "echo \"zalvirix:sbd_local_status created+set disabled\"; else echo \"zalvirix:sbd_local_status updated/set disabled\"; fi'";

                    SCPText += RunWithTimeout(client, valueCmd, TimeSpan.FromSeconds(30), out string valueErr);
                    if (!string.IsNullOrWhiteSpace(valueErr))
                        SCPText += "ERROR:\n" + valueErr + "\n";

                    // The local time contains a space, so it is wrapped in double quotes inside
                    // the shell string to stay a single argument to hset.
                    string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    string valueCmd1 = @"sh -c 'redis-cli hset zalvirix:iridium_info sbd_local_status_changed """ + now + @""" >/dev/null; " +
                                       @"echo ""zalvirix:iridium_info sbd_local_status_changed=" + now + @"""'";

                    SCPText += RunWithTimeout(client, valueCmd1, TimeSpan.FromSeconds(30), out string valueErr1);
                    if (!string.IsNullOrWhiteSpace(valueErr1))
                        SCPText += "ERROR:\n" + valueErr1 + "\n";

                    // Disconnects before the using block disposes the client. true is returned
                    // even if some steps wrote ERROR: lines.
                    client.Disconnect();

                    return true;
                }
            });
        }

        /// <summary>
        /// Reverses StopSBDTaskAsync over one SSH session. It starts unit_mon and licence_man, sets
        /// autostart and autorestart back to true, restores the X1 startup script, and records
        /// sbd_local_status=enabled with a timestamp. Starting and rewriting run only when fw_old
        /// is true; there is no queue step, and the Redis writes always run. Output and ERROR:
        /// blocks are appended to SCPText as in the stop task.
        /// </summary>
        public async Task<Boolean> StartSBDTaskAsync(SessionOptions sessionOptions, string unit_type, Boolean fw_old, SessionOptions? sessionOptions2 = null)
        {
            return await Task.Run(() =>
            {
                using (var client = new SshClient(sessionOptions.HostName, sessionOptions.UserName, sessionOptions.Password))
                {
                    client.Connect();
                    // --- Start SBD processes ---
                    if (unit_type == "X1")
                    {
                        if (fw_old)
                        {
                            // As in the stop task, the log is reset only on the fw_old branches;
                            // otherwise new lines follow the existing text.
                            SCPText = "Starting SBD processes..\n";
                            SCPText += RunWithTimeout(client, "supervisorctl start unit_mon || true", TimeSpan.FromSeconds(20), out string startErr1);
                            if (!string.IsNullOrWhiteSpace(startErr1))
                                SCPText += "ERROR:\n" + startErr1 + "\n";

                            SCPText += RunWithTimeout(client, "supervisorctl start licence_man || true", TimeSpan.FromSeconds(20), out string startErr2);
                            if (!string.IsNullOrWhiteSpace(startErr2))
                                SCPText += "ERROR:\n" + startErr2 + "\n";
                        }
                    }
                    else if (unit_type == "X3")
                    {
                        if (fw_old)
                        {
                            SCPText = "Starting SBD processes..\n";
                            SCPText += RunWithTimeout(client,
                                "sh -lc 'export PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin:$PATH; supervisorctl start unit_mon || true'",
                                TimeSpan.FromSeconds(20), out string startErr1);
                            if (!string.IsNullOrWhiteSpace(startErr1))
                                SCPText += "ERROR:\n" + startErr1 + "\n";

                            SCPText += RunWithTimeout(client,
                                "sh -lc 'export PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin:$PATH; supervisorctl start licence_man || true'",
                                TimeSpan.FromSeconds(20), out string startErr2);
                            if (!string.IsNullOrWhiteSpace(startErr2))
                                SCPText += "ERROR:\n" + startErr2 + "\n";
                        }
                    }
                    // --- Rewrite supervisor config to enable ---

                    
                    if (fw_old)
                    {
                        SCPText += "\nRewriting config to allow process startup.\n";
                        if (unit_type == "X3")
                        {
                            // sed changes only lines exactly equal to autostart=false or
                            // autorestart=false, and MISSING:<path> is printed for absent files.
                            string rewriteCmd = @"sh -c 'for CFG in " +
                                "/home/root/application/usr/local/etc/supervisor/conf.d/licence_man.conf " +
                                "/home/root/application/usr/local/etc/supervisor/conf.d/unit_mon.conf; do " +
                                "  if [ ! -f \"$CFG\" ]; then echo MISSING:$CFG; continue; fi; " +
                                "  sed -i \"s/^autostart=false$/autostart=true/; s/^autorestart=false$/autorestart=true/\" \"$CFG\"; " +
                                "done;'";

                            SCPText += RunWithTimeout(client, rewriteCmd, TimeSpan.FromSeconds(30), out string rewriteErr);

                            if (!string.IsNullOrWhiteSpace(rewriteErr))
                                SCPText += "ERROR:\n" + rewriteErr + "\n";

                            SCPText += RunWithTimeout(client,
                             "sh -lc 'export PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin:$PATH; supervisorctl reread || true'",
                            TimeSpan.FromSeconds(20), out string reloadErr);

                            if (!string.IsNullOrWhiteSpace(reloadErr))
                                SCPText += "ERROR:\n" + reloadErr + "\n";
                            SCPText += "X3 SBD config rewritten with enable.\n";

                        }
                        else if (unit_type == "X1")
                        {
                            // X1 variant of the same edit, with supervisorctl reread run at the
                            // end of the same sh command.
                            string rewrite1Cmd =
                            @"sh -c 'for CFG in /home/root/application/usr/local/etc/supervisor/conf.d/licence_man.conf /home/root/application/usr/local/etc/supervisor/conf.d/unit_monitor.conf; do " +
                            @"  if [ ! -f ""$CFG"" ]; then echo MISSING:$CFG; continue; fi; " +
                            @"  sed -i ""s/^autostart=false$/autostart=true/; s/^autorestart=false$/autorestart=true/"" ""$CFG""; " +
                            @"done; supervisorctl reread'";

                            SCPText += RunWithTimeout(client, rewrite1Cmd, TimeSpan.FromSeconds(30), out string rewriteErr1);
                            if (!string.IsNullOrWhiteSpace(rewriteErr1))
                                SCPText += "ERROR:\n" + rewriteErr1 + "\n";


                            // Puts the removed names back only where they are missing. Each 'grep
                            // && grep || sed' runs sed when the start line is absent or lacks the
                            // name; when the line is absent, sed matches nothing. sed captures the
                            // line up to its first '|' and inserts the name before '|| true'.
                            // Example: 'supervisorctl start tcpserioEDGE || true' becomes
                            // 'supervisorctl start tcpserioEDGE  licence_man || true', because the
                            // captured trailing space is kept. A second run changes nothing, since
                            // the second grep then matches.
                            string rewrite2Cmd =
                           @"sh -c 'CFG=/home/root/application/usr/local/etc/supervisor/conf.d/service_switch.sh; " +
                             @"if [ ! -f ""$CFG"" ]; then echo MISSING:$CFG; exit 0; fi; " +
                             // For the tcpserio line: ensure "licence_man " between "tcpserioEDGE" and "||"
                             @"grep -q ""^supervisorctl start tcpserioEDGE"" ""$CFG"" && " +
                             @"  grep -q ""^supervisorctl start tcpserioEDGE.*\blicence_man\b"" ""$CFG"" || " +
                             @"  sed -i ""s/^\(supervisorctl start tcpserioEDGE[^|]*\)\(\s*||\s*true\)/\1 licence_man \2/"" ""$CFG""; " +
                             // For the wsrelay line: ensure "unit_mon " between "wsrelay" and "||"
                             @"grep -q ""^supervisorctl start wsrelay"" ""$CFG"" && " +
                             @"  grep -q ""^supervisorctl start wsrelay.*\bunit_mon\b"" ""$CFG"" || " +
                             @"  sed -i ""s/^\(supervisorctl start wsrelay[^|]*\)\(\s*||\s*true\)/\1 unit_mon \2/"" ""$CFG""; " +

                             // Print the two start lines so the UI can show what changed
                             @"echo ""--- Restored service_switch.sh:""; " +
                             @"grep -n ""^supervisorctl start \(tcpserioEDGE\|wsrelay\)"" ""$CFG""; '";

                            // The grep -n at the end puts the two start lines, with their line
                            // numbers, into the log.
                            SCPText += RunWithTimeout(client, rewrite2Cmd, TimeSpan.FromSeconds(30), out string rewriteErr2);
                            if (!string.IsNullOrWhiteSpace(rewriteErr2))
                                SCPText += "ERROR:\n" + rewriteErr2 + "\n";

                            SCPText += "X1 SBD config rewritten with enable.\n";
                        }
                    }
                    
                    // --- Write Redis status ---
                    SCPText += "Writing Redis Information.\n";

                    // Same existence check on the iridium_info hash as in the stop task.
                    string IDCheckCmd = @"sh -c 'if [ ""$(redis-cli exists zalvirix:iridium_info)"" = ""1"" ]; then echo ""zalvirix:iridium_info key exists""; else echo ""zalvirix:iridium_info key not present""; fi'";
                    SCPText += RunWithTimeout(client, IDCheckCmd, TimeSpan.FromSeconds(30), out string IDvalueErr);
                    if (!string.IsNullOrWhiteSpace(IDvalueErr))
                        SCPText += "ERROR:\n" + IDvalueErr + "\n";
                    // Sets the field to enabled; the echo tells created (HSET returned 1) from
                    // updated (0).
                    string valueCmd = @"sh -c 'if [ ""$(redis-cli hset zalvirix:iridium_info sbd_local_status enabled)"" = ""1"" ]; then " +
                        "echo \"zalvirix:sbd_local_status created+set enabled\"; else echo \"zalvirix:sbd_local_status updated/set enabled\"; fi'";

                    SCPText += RunWithTimeout(client, valueCmd, TimeSpan.FromSeconds(30), out string valueErr);
                    if (!string.IsNullOrWhiteSpace(valueErr))
                        SCPText += "ERROR:\n" + valueErr + "\n";

                    // The timestamp is quoted for the shell as in the stop task.
                    string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    string valueCmd1 = @"sh -c 'redis-cli hset zalvirix:iridium_info sbd_local_status_changed """ + now + @""" >/dev/null; " +
                                       @"echo ""zalvirix:iridium_info sbd_local_status_changed=" + now + @"""'";

                    SCPText += RunWithTimeout(client, valueCmd1, TimeSpan.FromSeconds(30), out string valueErr1);
                    if (!string.IsNullOrWhiteSpace(valueErr1))
                        SCPText += "ERROR:\n" + valueErr1 + "\n";

                    // true is returned whenever no exception occurred, even if ERROR: lines were
                    // logged.
                    client.Disconnect();

                    return true;
                }
            });
        }

        /// <summary>
        /// Installs the file uploaded earlier by TransferTaskAsync. The remote name is rebuilt with
        /// the same normalization used by the upload. If it contains the unit type's image
        /// extension, the full-image path runs sysupgrade (X1) or fwtool (X3); otherwise the file
        /// is installed with opkg as an .ipk. Both paths need TransferResult from an earlier upload
        /// and run on a thread-pool thread. unit_type must be X1 or X3: any other value throws
        /// KeyNotFoundException at the first dictionary lookup, before any remote work.
        /// </summary>
        public async Task<Boolean> UpdateTaskAsync(SessionOptions sessionOptions, string file, string unit_type, SessionOptions? sessionOptions2 = null, string? forceFlag="")
        {
            // '/tmp/' becomes '/tmp' for the sync commands.
            string sync_folder = base_folder.Substring(0, base_folder.Length - 1);

            Dictionary<string, string> ext = new() {
                { "X1", ".img.gz" },
                { "X3", ".itb" }
            };
            // forceFlag is joined to the quoted path with no separator, so a non-empty flag needs
            // its own trailing space. For example, '-F ' gives sysupgrade -n -v -F
            // '/tmp/fw.img.gz'. A null flag adds nothing.
            Dictionary<string, string> command = new() {
                { "X1", "sysupgrade -n -v "+forceFlag },
                { "X3", "fwtool -u " }
            };
            // Extra arguments placed after the file path; only X3 has one.
            Dictionary<string, string> flags = new() {
                { "X1", "" },
                { "X3", " --unmount-ubi-volume" }
            };
            // sync_folder is appended after an extra space, giving for example 'sync  /tmp' for
            // X3.
            Dictionary<string, string> sync = new() {
                { "X1", "fsync " },
                { "X3", "sync " }
            };
            Boolean result = false;
            // Must match TransferTaskAsync's renaming exactly, or the commands below would name a
            // file that is not in /tmp.
            string serverFileName = Path.GetFileName(file);
            serverFileName = Regex.Replace(serverFileName, @" \(\d+\)", "");
            serverFileName = serverFileName.Replace(" ", "_");

            UpdateComplete = false;
            // Contains is used rather than EndsWith, so the extension may appear anywhere in the
            // name. An X3 name holding only .img.gz, or an X1 name holding only .itb, falls
            // through to the opkg path.
            if (serverFileName.Contains(ext[unit_type]))
            {
                await Task.Run(() =>
                {
                    Console.WriteLine("Full image update from " + ext[unit_type] + " file.");
                    // Set just before the upgrade command is sent. The catch filter below uses it
                    // to tell a link dropped during the upgrade from an earlier failure.
                    Boolean upgradeSent = false;
                    try
                    {
                        SshClient client = null;
                        // With no upload on record this path does nothing and returns false
                        // without a message; the .ipk path shows one.
                        if (TransferResult != null)
                        {

                            // One pass per transferred file. Each pass reconnects and runs the
                            // upgrade on serverFileName.
                            foreach (TransferEventArgs transfer in TransferResult.Transfers)
                            {
                                SCPText += "Firmware package updating on unit...please wait...\n";

                                WaitState = true;
                                Boolean passed = true;
                                try
                                {
                                    // Any connect failure, not only a refused login, switches to
                                    // sessionOptions2 when given, and the first client is disposed
                                    // before the retry. Without second options, or if the retry
                                    // fails, the exception skips the filtered catch and propagates
                                    // to the caller of UpdateTaskAsync.
                                    client = new SshClient(sessionOptions.HostName, sessionOptions.UserName, sessionOptions.Password);
                                    client.Connect();
                                }
                                catch (Exception ex1)
                                {
                                    passed = false;
                                    if (sessionOptions2 != null)
                                    {
                                        try
                                        {
                                            client?.Dispose();
                                            client = new SshClient(sessionOptions2.HostName, sessionOptions2.UserName, sessionOptions2.Password);
                                            client.Connect();
                                        }
                                        catch (Exception ex2)
                                        {
                                            throw ex2;
                                        }
                                        passed = true;
                                    }
                                    if (passed == false) { throw ex1; }
                                }

                                SCPReturnStatus = "Update Starting!";
                                // using (client) disposes the connected client at the end of each
                                // pass, after the explicit Disconnect calls.
                                using (client)
                                {
                                    SCPText += "Flushing write buffer first.." + "\n\n";
                                    // Runs the unit type's sync command on /tmp before flashing.
                                    client.RunCommand(sync[unit_type]+" "+sync_folder);
                                    SCPText += "Starting image update." + "\n\n";
                                    // Example for X3 with the file 'fw.itb': fwtool -u
                                    // '/tmp/fw.itb' --unmount-ubi-volume. ShellQuote keeps a name
                                    // containing quotes or shell characters as one argument.
                                    string upgradeCommand = command[unit_type] + ShellQuote(base_folder + serverFileName) + flags[unit_type];
                                    upgradeSent = true;
                                    // If this call throws, for example when the SSH link drops,
                                    // the exception is caught by the upgradeSent filter and
                                    // reported as an upgrade in progress.
                                    var cmdresponse = client.RunCommand(upgradeCommand);
                                    SCPText += cmdresponse.Result;
                                    // Success is judged from stderr text: either message counts as
                                    // the image update having started. Only X3 is then sent an
                                    // explicit reboot.
                                    if (cmdresponse.Error.Contains("Firmware upgrade completed OK") ||
                                        (cmdresponse.Error.Contains("Command failed: ubus call system sysupgrade ")))
                                    {
                                        Console.WriteLine(cmdresponse.Result);
                                        SCPText += "Image Update Started!: " + cmdresponse.Result;
                                        if (unit_type == "X3")
                                        {
                                            SCPText += "Unit is now rebooting." + "\n\n";
                                            Console.WriteLine("reboot");
                                            cmdresponse = client.RunCommand("reboot");
                                        }
                                        else
                                        {
                                            SCPText += "Success - unit now rebooting." + "\n\n";


                                        }
                                        WaitState = false;
                                        OPKGReturnStatus = "Image update initiated!";
                                        UpdateComplete = true;
                                        result = true;
                                    }
                                    else
                                    {
                                        // A downgrade refusal leaves the loop with break.
                                        // UpdateComplete and the result stay false, so the caller
                                        // can retry with the override flag.
                                        if (cmdresponse.Error.Contains("Use sysupgrade -F to override"))
                                        {
                                            SCPText += "Firmware Downgrade detected," +"\r\n" +
                                                 "Please check the 'Override' option and retry" + "\r\n";

                                        WaitState = false;
                                            client.Disconnect();
                                            break;
                                        }
                                        // Any other stderr is reported as a failure:
                                        // UpdateComplete is set true while result stays false.
                                        WaitState = false;
                                        SCPText += "Failed to update firmware." + "\n\n";
                                        SCPText += cmdresponse.Error;
                                        UpdateComplete = true;
                                    }
                                    client.Disconnect();
                                }
                            }
                        }
                    }
                    catch (Exception ex) when (upgradeSent)
                    {
                        // Reached only once the upgrade command has been sent, so a lost
                        // connection is reported as the unit going into its upgrade. result keeps
                        // its value, which is false unless the success branch already ran.
                        // Exceptions raised before that point skip this catch.
                        WaitState = false;
                        OPKGReturnStatus = "Image update initiated!";
                        SCPText += "System upgrade initiated - please wait one minute then power cycle the unit";

                        MessageBox.Show("Please wait one minute then power cycle the unit!" + "\n\n", "System Upgrade", MessageBoxButton.OK);
                    }
                    return result;
                });
                // The full-image path ends here; the .ipk path below never runs for an image file.
                return result;
            }
            await Task.Run(() =>
            {
                Console.WriteLine("Updating from .ipk file.");
                // Drops a trailing .ipk to name the log and info files; for example 'pkg_1.0.ipk'
                // gives /tmp/pkg_1.0.log and /home/pkg_1.0.info.
                string serverFileName_trimmed = serverFileName.EndsWith(".ipk")
                    ? serverFileName.Substring(0, serverFileName.Length - 4)
                    : serverFileName;
                try
                {
                    if (TransferResult != null)
                    {
                        foreach (TransferEventArgs transfer in TransferResult.Transfers)
                        {
                            SCPText += "Firmware package updating on unit...please wait...\n";

                            WaitState = true;
                            // This path connects only with the first session options; there is no
                            // second-login retry.
                            using (var client = new SshClient(sessionOptions.HostName, sessionOptions.UserName, sessionOptions.Password))
                            {
                                client.Connect();
                                SCPText += "Flushing write buffer first.." + "\n\n";
                                // Uses fsync for both unit types instead of the per-type sync map
                                // above.
                                client.RunCommand("fsync "+sync_folder);
                                SCPText += "Starting install sequence." + "\n\n";
                                // opkg's stdout is redirected to the log file, so Result holds
                                // little. Any stderr text at all is treated as a failed install.
                                SshCommand cmdresponse =
                                    client.RunCommand(
                                          "opkg -V2 install " + ShellQuote(base_folder + serverFileName) +
                                          " > " + ShellQuote(base_folder + serverFileName_trimmed + ".log"));
                                SCPText += cmdresponse.Result;
                                if (!String.IsNullOrEmpty(cmdresponse.Error))
                                {
                                    Console.WriteLine(cmdresponse.Error);
                                    SCPText += "Patch Update Error!: " + cmdresponse.Error;
                                    WaitState = false;
                                }
                                else
                                {
                                    WaitState = false;
                                    OPKGReturnStatus = "Patch update successful!";
                                    SCPText += "Success - patch installed!" + "\n\n";

                                    // Runs fsync on /usr/local/bin and /etc/config and adds each
                                    // command's output to the log.
                                    SshCommand cmdresponse_fsync = client.RunCommand("fsync /usr/local/bin");
                                    SshCommand cmdresponse_fsync1 = client.RunCommand("fsync /etc/config");
                                    SCPText = SCPText + "Flushing Buffers in /usr/local/bin/ - " + cmdresponse_fsync.Result + "\n";
                                    SCPText = SCPText + "Flushing Buffers in /etc/config/ - " + cmdresponse_fsync1.Result + "\n";

                                    // The opkg log is shown only on success; on failure only
                                    // stderr is shown.
                                    SshCommand cat_logfile = client.RunCommand("cat " + ShellQuote(base_folder + serverFileName_trimmed + ".log"));

                                    SCPText = SCPText + "Patch update log:\n" + cat_logfile.Result + "\n";
                                    // opkg info is queried with the trimmed file name, written to
                                    // a file under /home, then read back with cat.
                                    client.RunCommand("opkg info " + ShellQuote(serverFileName_trimmed) + " > " + ShellQuote("/home/" + serverFileName_trimmed +
                                                    ".info"));
                                    SshCommand cat_infofile = client.RunCommand("cat " + ShellQuote("/home/" + serverFileName_trimmed + ".info"));

                                    SCPText = SCPText + "Patch update info:\n" + cat_infofile.Result + "\n";

                                    result = true;
                                }
                                client.Disconnect();
                            }
                        }
                    }
                    else
                    {
                        // Unlike the image path, a missing upload is reported in a message box,
                        // and result stays false.
                        MessageBox.Show("No record of file transfer prior to update! ." + "\n\n", "Firmware Updater error", MessageBoxButton.OK);
                    }
                }
                catch (Exception)
                {
                    // Any exception on this path is caught here: result stays false and the caller
                    // sees no exception.
                    SCPText += "Updated ERROR!";
                    MessageBox.Show("Update on unit failed! ." + "\n\n", "Firmware Updater error", MessageBoxButton.OK);
                }
                return result;
            });
            // Returns the worker's result, which is true only after an opkg install with empty
            // stderr.
            return result;
        }

    
    }

}
