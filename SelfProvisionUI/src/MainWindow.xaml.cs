/*
 * Runs a WPF enrollment window that checks the workstation and the signed-in user step by step,
 * then lets the user provision hardware-key or app-based one-time-password tokens and cache an
 * offline logon. A background chain runs each row's checker in turn (domain, settings, group
 * membership, tokens) and shows each result as a coloured status light. The operation buttons
 * appear only once those checks have passed. Operations share one logon session (_session) that
 * Authenticate obtains by prompting for a password and one-time code; it is reused for
 * impersonated listing and provisioning calls until it is dropped. Every prompt waits on the
 * single _inputFinished completion source that the Yes and No buttons complete. Most UI changes
 * are marshalled through Dispatcher.InvokeAsync, because checks and operations may continue on
 * pool threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Input;

using ContextType = System.DirectoryServices.ActiveDirectory.DirectoryContextType;

using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.CSALnetClient;
using Melvator.Util;
using Melvator.Oath;
using Melvator.YubiAuth;
using System.Windows.Media;

namespace SelfProvisionUI
{
    using TPMCommon;
    using Melvator.DrasaVio.Common;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Keys each Status row. ToStatus finds a row by this value, and
        /// StatusControl_MouseDoubleClick casts a control's Tag back to it to re-run that row's
        /// check.
        /// </summary>
        public enum Statuses
        {
            Domain = 0,
            Settings,
            IsDrasaVioUser,
            Authenticated,
            Tokens,
            LogonCache,
        }


        /// <summary>
        /// Result of one check. The implicit conversions let a checker return a bool or a message
        /// string: a string always means failure with that text, and a bool gives success or
        /// failure with no text. ToColor maps each combination to a light colour.
        /// </summary>
        public struct CheckStatusOutcome
        {
            public bool Succeeded;
            public string Message;

            /// <summary>
            /// A returned string is a failure whose text CheckStatus shows in place of its default
            /// message. An empty string still fails, but CheckStatus then falls back to the default
            /// text and ToColor shows Blue instead of Red.
            /// </summary>
            public static implicit operator CheckStatusOutcome(string value)
            {
                return new CheckStatusOutcome { Succeeded = false, Message = value };
            }
            /// <summary>
            /// Returning false gives Message null, which ToColor shows as Off and CheckStatus
            /// replaces with the caller's default error text.
            /// </summary>
            public static implicit operator CheckStatusOutcome(bool value)
            {
                return new CheckStatusOutcome { Succeeded = value, Message = null };
            }
        }

        /// <summary>
        /// One row of the status panel. MainWindow.CheckStatus awaits the row's checker; OnSuccess
        /// runs only after a passing check. Rows with no checker (Authenticated, LogonCache) are
        /// coloured directly by Authenticate and CacheLogon_.
        /// </summary>
        public class Status : INotifyPropertyChanged
        {
            public delegate Task<CheckStatusOutcome> Checker();
            public delegate Task<bool> Success();

            /// <summary>
            /// When null, MainWindow.CheckStatus treats the row as failed with its default message,
            /// so such a row can never pass a check or re-check.
            /// </summary>
            public Checker CheckStatus;
            /// <summary>
            /// Started without being awaited once the check passes, so it can recolour the row
            /// after the check's own Green. Its returned bool is never read.
            /// </summary>
            public Success OnSuccess;

            private string _operation;
            private StatusControl.Colors _color;
            private bool _blink;

            public Status()
            {
                // Rows start dark until their check first runs.
                _color = StatusControl.Colors.Off;
            }

            // Statuses enum
            public Statuses Item { get; set; }

            public string Operation
            {
                get { return _operation; }
                set
                {
                    _operation = value;
                    NotifyPropertyChanged("Operation");
                }
            }
            public StatusControl.Colors Color
            {
                get { return _color; }
                set
                {
                    _color = value;
                    NotifyPropertyChanged("Color");
                }
            }

            public bool Blink
            {
                get { return _blink; }
                set
                {
                    _blink = value;
                    NotifyPropertyChanged("Blink");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected void NotifyPropertyChanged(String propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// The client is created and initialised on first use only. Closing disposes it through
        /// _client if it was created.
        /// </summary>
        readonly Lazy<Client> lazyClient = new Lazy<Client>(() =>
        {
            // A Lazy built from a factory uses the default thread-safe mode, so Initialize runs
            // once even when the first use of _client happens on a pool thread.
            var client = new Client();
            client.Initialize();
            return client;
        });
        /// <summary>
        /// Every read goes through lazyClient.Value, so the first read creates and initialises the
        /// client. MainWindow_Closing checks IsValueCreated instead, so that closing the window
        /// never creates one.
        /// </summary>
        Client _client { get { return lazyClient.Value; } }

        /// <summary>
        /// Starts from _windowTitle's initial text; the constructor appends the assembly version to
        /// it.
        /// </summary>
        public string WindowTitle
        {
            get { return _windowTitle; }
            set
            {
                _windowTitle = value;
                NotifyPropertyChanged("WindowTitle");
            }
        }


        /// <summary>
        /// Shared by every message method. Each one cancels the current source and installs a new
        /// one, which stops a pending ShowAndClearMessage from clearing text that a later message
        /// put up.
        /// </summary>
        CancellationTokenSource CancelMessageWait = new CancellationTokenSource();

        string _windowTitle = "DrasaVio Enrollment";
        public string Username
        {
            get { return _username; }
            set
            {
                _username = value;
                NotifyPropertyChanged("Username");
            }
        }
        string _username = Environment.UserName;
        bool _needPassword;
        /// <summary>
        /// GetCreds sets this, together with NeedOTP, so that the logon panel asks only for the
        /// values still missing.
        /// </summary>
        public bool NeedPassword
        {
            get { return _needPassword; }
            set
            {
                _needPassword = value;
                NotifyPropertyChanged("NeedPassword");
            }
        }
        bool _needOtp;
        public bool NeedOTP
        {
            get { return _needOtp; }
            set
            {
                _needOtp = value;
                NotifyPropertyChanged("NeedOTP");
            }
        }
        /// <summary>
        /// Password the user entered, kept across logon attempts. Authenticate nulls it after any
        /// failed logon except the one-time-code failure, so it is asked for again. The
        /// provisioning calls convert it back into a string.
        /// </summary>
        public SecureString Password
        {
            get { return (SecureString)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        private static void PasswordChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register("Password",
                typeof(SecureString), typeof(MainWindow),
                new PropertyMetadata(null, PasswordChanged));

        /// <summary>
        /// One-time code that Authenticate appends to the password. Authenticate clears it before
        /// each logon attempt; SetUpYubiKey and NewOath fill it from a key press or a typed code,
        /// so that the following Authenticate can log on without prompting.
        /// </summary>
        public string OTP
        {
            get { return (string)GetValue(OTPProperty); }
            set { SetValue(OTPProperty, value); }
        }

        private static void OTPChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public static readonly DependencyProperty OTPProperty =
            DependencyProperty.Register("OTP",
                typeof(string), typeof(MainWindow),
                new PropertyMetadata(null, OTPChanged));

        string _textEntry;
        /// <summary>
        /// GetTextEntry reads this after Continue and then empties it, so each text prompt starts
        /// blank.
        /// </summary>
        public string TextEntry
        {
            get { return _textEntry; }
            set
            {
                _textEntry = value;
                NotifyPropertyChanged("TextEntry");
            }
        }
        string _textEntryPrompt;
        /// <summary>
        /// GetTextEntry sets this while it waits for input and nulls it afterwards.
        /// </summary>
        public string TextEntryPrompt
        {
            get { return _textEntryPrompt; }
            set
            {
                _textEntryPrompt = value;
                NotifyPropertyChanged("TextEntryPrompt");
            }
        }
        string _yesLabel;
        /// <summary>
        /// Labels such as "_Quit" mark an access key with the underscore. The constructor makes
        /// those keys require Alt.
        /// </summary>
        public string YesLabel
        {
            get { return _yesLabel; }
            set
            {
                _yesLabel = value;
                NotifyPropertyChanged("YesLabel");
            }
        }
        string _noLabel;
        public string NoLabel
        {
            get { return _noLabel; }
            set
            {
                _noLabel = value;
                NotifyPropertyChanged("NoLabel");
            }
        }

        bool _showOperations;
        /// <summary>
        /// Set false by StartOperation while an operation runs. EndOperation sets it true again,
        /// both after each operation and once the status checks pass.
        /// </summary>
        public bool ShowOperations
        {
            get { return _showOperations; }
            set
            {
                _showOperations = value;
                NotifyPropertyChanged("ShowOperations");
            }
        }

        bool _showLogon;
        public bool ShowLogon
        {
            get { return _showLogon; }
            set
            {
                _showLogon = value;
                NotifyPropertyChanged("ShowLogon");
            }
        }
        bool _showYesNo;
        public bool ShowYesNo
        {
            get { return _showYesNo; }
            set
            {
                _showYesNo = value;
                NotifyPropertyChanged("ShowYesNo");
            }
        }

        bool _showOath;
        /// <summary>
        /// DsCacheCheck sets this from the OathOTPLength partition setting whenever the settings
        /// cache is found.
        /// </summary>
        public bool ShowOATH
        {
            get { return _showOath; }
            set
            {
                _showOath = value;
                NotifyPropertyChanged("ShowOATH");
            }
        }

        /// <summary>
        /// Set by ListTokens when listing fails with native error 5. OTPNeeded then asks for a
        /// one-time code even though no tokens could be read.
        /// </summary>
        bool _tokenAccessDenied = false;

        List<DrasaVioToken> _tokens = new List<DrasaVioToken>();
        /// <summary>
        /// Replaced by ListTokens, and read by OTPNeeded, the token-kind helpers and the serial
        /// match in SetUpYubiKey. NewOath appends a local placeholder to it after an offline
        /// provision.
        /// </summary>
        public List<DrasaVioToken> Tokens
        {
            get { return _tokens; }
            set
            {
                _tokens = value;
                NotifyPropertyChanged("Tokens");
            }
        }

        string _message;
        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                NotifyPropertyChanged("Message");
            }
        }


        string _log = String.Empty;
        /// <summary>
        /// Log appends to this one line at a time, each line ending in CRLF.
        /// </summary>
        public string LogString
        {
            get { return _log; }
            set
            {
                _log = value;
                NotifyPropertyChanged("LogString");
            }
        }

        /// <summary>
        /// Identity returned by Authentication.Logon. While it is non-null, Authenticate skips the
        /// credential prompt, and ListTokens and the provisioning calls impersonate it.
        /// Unauthenticate disposes it.
        /// </summary>
        WindowsIdentity _session = null;
        /// <summary>
        /// Has a private setter that raises no notification, so InitStatuses announces the new
        /// collection itself.
        /// </summary>
        public ObservableCollection<Status> StatusItems { get; private set; }

        /// <summary>
        /// Completed by Yes_Click (true) or No_Click (false). Each prompt method replaces it before
        /// showing its buttons, so a click answers only the prompt currently waiting, and only one
        /// prompt can be pending at a time.
        /// </summary>
        TaskCompletionSource<bool> _inputFinished = new TaskCompletionSource<bool>();

        public MainWindow()
        {
            // With this set, access keys in the default scope fire only while Alt is held. Typing
            // a letter into a field then cannot trigger "_Quit" or "_Cancel".
            CoreCompatibilityPreferences.IsAltKeyRequiredInAccessKeyDefaultScope = true;

            // Add handler so we can get out gracefully.
            Closing += new CancelEventHandler(MainWindow_Closing);

            InitializeComponent();
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            WindowTitle += $"  v{version.Major}.{version.Minor}.{version.Build}";
            MinHeight = 300;
            // Must run before the checks start, because CheckStatus finds its rows in StatusItems
            // and throws when a row is missing.
            InitStatuses();
            // Don't block constructor.
            Task.Run(CheckStatuses());
        }

        /// <summary>
        /// Resets the remembered check results and rebuilds the rows. Rows are added with Tokens
        /// ahead of Authenticated; CheckStatuses runs the checks in its own order, independent of
        /// the list.
        /// </summary>
        void InitStatuses()
        {
            // NetCheck and DsCacheCheck skip their work once these flags are true, so the flags
            // must be cleared for a fresh run.
            _Connected = false;
            _DsCache = false;
            Message = null;

            StatusItems = new ObservableCollection<Status>();

            StatusItems.Add(new Status
            {
                Item = Statuses.Domain,
                Operation = "Domain connection",
                CheckStatus = NetCheck
            });

            StatusItems.Add(new Status
            {
                Item = Statuses.Settings,
                Operation = "DrasaVio settings",
                CheckStatus = DsCacheCheck
            });

            StatusItems.Add(new Status
            {
                Item = Statuses.IsDrasaVioUser,
                Operation = "DrasaVio group check",
                CheckStatus = IAUCheck,
                OnSuccess = PostIAU
            });

            StatusItems.Add(new Status
            {
                Item = Statuses.Tokens,
                Operation = "Token(s) provisioned",
                CheckStatus = ListTokens,
                OnSuccess = PostTokens
            });

            StatusItems.Add(new Status
            {
                Item = Statuses.Authenticated,
                Operation = "User authenticated"
            });

            StatusItems.Add(new Status
            {
                Item = Statuses.LogonCache,
                Operation = "Offline logon cache"
            });

            NotifyPropertyChanged("StatusItems");
        }

        /// <summary>
        /// Linear search by Item. Returns null when no row has the value; CheckStatus turns that
        /// into an ArgumentException, and UpdateStatus ignores it.
        /// </summary>
        public Status ToStatus(Statuses item)
        {
            Status res = null;
            foreach (var status in StatusItems)
            {
                if (status.Item == item)
                {
                    res = status;
                    break;
                }
            }
            return (res);
        }

        /// <summary>
        /// Runs one status check, retrying until it passes. Each failure shows its message with
        /// "Try Again" / "Quit" and waits 500 ms before the next try. Returns true once the check
        /// passes, or false when Quit has closed the window.
        /// </summary>
        async Task<bool> CheckStatus(Statuses item, string errorMessage)
        {
            var status = ToStatus(item);
            if (status == null)
            {
                throw new ArgumentException();
            }

            while (true)
            {
                string errmsg = null;
                try
                {
                    CheckStatusOutcome outcome;
                    if (status.CheckStatus != null)
                    {
                        // The light blinks yellow while the checker runs, then takes the outcome's
                        // colour with blinking off.
                        _ = await UpdateStatus(status, StatusControl.Colors.Yellow, true);
                        outcome = await status.CheckStatus();
                        _ = await UpdateStatus(status, outcome.ToColor(), false);
                    }
                    else
                    {
                        // An empty outcome has Succeeded false and Message null, so a row without
                        // a checker always ends in the caller's errorMessage.
                        outcome = new CheckStatusOutcome { };
                    }
                    if (!outcome.Succeeded)
                    {
                        // A failure without its own text, whether null or empty, falls back to the
                        // caller's message.
                        if (String.IsNullOrEmpty(outcome.Message))
                        {
                            errmsg = errorMessage;
                        }
                        else
                        {
                            errmsg = outcome.Message;
                        }
                    }
                    else if (status.OnSuccess != null)
                    {
                        // Not awaited. OnSuccess recolours the row on its own schedule, after the
                        // Green set just above.
                        _ = status.OnSuccess();
                    }
                }
                catch (System.ComponentModel.Win32Exception wx)
                {
                    // Negative native codes are shown as eight hex digits (for example -1 becomes
                    // 0xFFFFFFFF); all others are shown in decimal.
                    if (wx.NativeErrorCode < 0)
                    {
                        errmsg = String.Format("Windows error code: 0x{0:X8}",
                            wx.NativeErrorCode);
                    }
                    else
                    {
                        errmsg = "Windows error code: " + wx.NativeErrorCode;
                    }
                }
                catch (Exception x)
                {
                    errmsg = x.Message;
                    Log(x.StackTrace);
                }

                if (errmsg == null)
                {
                    return true;
                }

                // A bare false outcome has no message, so ToColor gives Off. The light stays dark
                // while the error prompt is up.
                _ = await UpdateStatus(status, ((CheckStatusOutcome)false).ToColor(), false);
                // "Try Again" returns true and the loop runs the checker again. "Quit" returns
                // false.
                if (!await ShowError(errmsg))
                {
                    // The checks may run on a pool thread, so the window is closed on its own.
                    await Dispatcher.InvokeAsync(() => Close());
                    return false;
                }
                // Before the next try, the light blinks yellow and the loop pauses 500 ms.
                _ = await UpdateStatus(status, StatusControl.Colors.Yellow, true);
                await Task.Delay(500);
                errmsg = null;
            }
        }

        /// <summary>
        /// Returns the async lambda that the constructor hands to Task.Run. Each check runs only if
        /// the previous one passed. CheckStatus returns false only after the user chose Quit, so
        /// the chain stops there with the window closing.
        /// </summary>
        Action CheckStatuses()
        {
            return async () =>
            {
                await Log($@"Launched by {Environment.UserDomainName}\{Environment.UserName}.");

                Username = $@"{Environment.UserDomainName}\{Environment.UserName}";

                await Log("Checking status.");

                var success = true;

                if (success)
                {
                    success = await CheckStatus(Statuses.Domain,
                                   "Domain connection failed (Try connecting to LAN or VPN)");
                }
                if (success)
                {
                    success = await CheckStatus(Statuses.Settings,
                                   "Can't read settings from a DC (reboot needed?)");
                }
                if (success)
                {
                    success = await CheckStatus(Statuses.IsDrasaVioUser,
                                   "Can't determine whether this user is enrolled in DrasaVio already");
                }
                if (success)
                {
                    success = await CheckStatus(Statuses.Tokens,
                                   "Can't determine whether this user has tokens provisioned");
                }
                if (success)
                {
                    // MaybeShowOperations tests the remembered flags again before revealing the
                    // operation buttons.
                    await MaybeShowOperations();
                }
            };
        }

        bool _Connected = false;
        /// <summary>
        /// After a 500 ms pause, refuses to run on a domain controller, locates a DC for the user's
        /// DNS domain with forced rediscovery, and pings it once with a 30-second timeout. Success
        /// is kept in _Connected, so later calls return at once. A ping that does not succeed, or
        /// an exception, yields false, and CheckStatus then shows its own domain-connection
        /// message.
        /// </summary>
        async Task<CheckStatusOutcome> NetCheck()
        {
            if (!_Connected)
            {
                await Task.Delay(500);
                using var pingSender = new Ping();
                var options = new PingOptions();
                // The ping carries the ASCII bytes of a short fixed text with DontFragment set.
                options.DontFragment = true;
                var data = "DrasaVio";
                var buffer = Encoding.ASCII.GetBytes(data);
                var timeout = 30000;
                var reply = default(PingReply);
                // USERDNSDOMAIN is read from the environment. If it is empty, the exception thrown
                // below is outside the try, so it reaches CheckStatus's general catch and its text
                // is shown with Try Again and Quit.
                var domainName = Environment.GetEnvironmentVariable(MainWindow.UserDnsDomain);
                if (String.IsNullOrEmpty(domainName))
                {
                    throw new InvalidOperationException(
                        "Can't find this user's DNS domain name");
                }
                 
                try
                {
                    // On a backup or primary domain controller, the returned string becomes a red
                    // failure with that text, and no ping is attempted.
                    var domainInfo = DomainConfigUtil.GetDomainInfo();
                    if (domainInfo.MachineRole == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleBackupDomainController ||
                        domainInfo.MachineRole == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RolePrimaryDomainController)
                    {
                        return "This tool cannot be used on a Domain Controller";
                    }
                    // ForceRediscovery makes the locator look up a DC again rather than reuse a
                    // cached answer.
                    var dc = DomainController.FindOne(new DirectoryContext(ContextType.Domain, domainName), LocatorOptions.ForceRediscovery);
                    await Log("Check server: " + dc.Name);
                    // Send blocks the current thread until a reply arrives or the 30000 ms timeout
                    // passes.
                    reply = pingSender.Send(dc.Name, timeout, buffer, options);
                    if (reply.Status == IPStatus.Success)
                    {
                        _Connected = true;
                    }
                    else
                    {
                        await Log("Ping status: " + reply.Status.ToString());
                    }
                }
                catch (Exception x)
                {
                    // Exceptions from the role query, the DC lookup or the ping are only logged.
                    // _Connected stays false, and the call reports plain failure.
                    Log(x.Message);
                }
            }
            return _Connected;
        }

        bool _DsCache = false;
        /// <summary>
        /// Bound as the Settings row's checker. The bool from the overload below converts into an
        /// outcome with no message, so a failure shows the caller's default text.
        /// </summary>
        async Task<CheckStatusOutcome> DsCacheCheck()
        {
            return await DsCacheCheck(true);
        }
        /// <summary>
        /// Looks for cached settings under HKLM at DSCacheKey; finding either RevisionHash or
        /// RevisionNumber sets _DsCache. If neither is found and retry is true, it runs
        /// ReloadSettings, waits for it to exit, pauses 5 seconds and checks once more with retry
        /// false, so there is at most one reload per call. Once set, the flag is kept.
        /// </summary>
        async Task<bool> DsCacheCheck(bool retry=true)
        {
            if (!_DsCache)
            {
                await Task.Delay(500);
                try
                {
                    // The key is opened read-only. OpenSubKey returns null when the key is
                    // missing, which the null test below handles.
                    using (var ds = Registry.LocalMachine.OpenSubKey(DSCacheKey, false))
                    {
                        await Log("Found DsCache key");
                        if (ds != null)
                        {
                            var revHash = ds.GetValue(RevisionHash);
                            if (revHash != null)
                            {
                                await Log("Revision hash: " + revHash.ToString());
                                _DsCache = true;
                            }
                            var revNum = ds.GetValue(RevisionNumber);
                            if (revNum != null)
                            {
                                await Log("Revision number: " + revNum.ToString());
                                _DsCache = true;
                            }
                        }
                    }
                }
                catch (Exception x)
                {
                    // Can (will) get permissions issues, ignore.
                }
                if (!_DsCache && retry)
                {
                    try
                    {
                        await Log("ReloadSettings");
                        // Process.Start throws when the executable can't be started. The catch
                        // below swallows that and _DsCache stays false.
                        var reload = Process.Start(ReloadSettings);
                        reload.WaitForExit();
                        await Task.Delay(5000);
                        return await DsCacheCheck(false);
                    }
                    catch (Exception x)
                    {
                    }
                }
            }
            if (_DsCache)
            {
                // Re-evaluated on every call once the cache is found. A missing OathOTPLength
                // defaults to "0", which hides the OATH option; any other value, such as "6",
                // shows it.
                ShowOATH = DrasaVioOperations.Instance.GetPartitionSetting(Environment.UserDomainName, "OathOTPLength", "0") != "0";
            }
            return _DsCache;
        }

        /// <summary>
        /// Cached answer to the group query. Unchecked makes IAUCheck ask again, and
        /// MaybeShowOperations requires any other value.
        /// </summary>
        DrasaVioIsDrasaVioUserStatus _iau = DrasaVioIsDrasaVioUserStatus.Unchecked;
        /// <summary>
        /// True when the follow-up query returns BootstrapMember. Read by OTPNeeded and
        /// SetNewAUIfAppropriate.
        /// </summary>
        bool _bootstrapMember = false;
        /// <summary>
        /// Queries membership only while _iau is Unchecked. No passes, and PostIAU colours it Blue.
        /// Yes and BootstrapMember pass after a second query. No2 and Yes2 fail with instruction
        /// text and reset the cache, so Try Again queries afresh after the user has acted. Any
        /// other value passes unless it is Unchecked.
        /// </summary>
        async Task<CheckStatusOutcome> IAUCheck()
        {
            if (_iau == DrasaVioIsDrasaVioUserStatus.Unchecked)
            {
                // This first query passes false and the follow-up below passes true. Only the
                // follow-up decides _bootstrapMember.
                _iau = DrasaVioOperations.Instance.IsDrasaVioUser(Environment.UserDomainName,
                                                             Environment.UserName, false);
            }
            switch (_iau)
            {
                case DrasaVioIsDrasaVioUserStatus.No:
                    _bootstrapMember = false;
                    Log("Not an DrasaVio user.");
                    return true;
                case DrasaVioIsDrasaVioUserStatus.BootstrapMember:
                case DrasaVioIsDrasaVioUserStatus.Yes:
                    _bootstrapMember = DrasaVioOperations.Instance.IsDrasaVioUser(Environment.UserDomainName,
                                                                       Environment.UserName, true) == DrasaVioIsDrasaVioUserStatus.BootstrapMember;
                    if (_bootstrapMember)
                    {
                        Log("DrasaVio Users member.");
                    }
                    else
                    {
                        Log("At least one DrasaVio group.");
                    }
                    return true;
                case DrasaVioIsDrasaVioUserStatus.No2:
                case DrasaVioIsDrasaVioUserStatus.Yes2:
                    Log("At least one static power group.");
                    // Reset so that a retry queries the server again rather than reusing this
                    // answer.
                    _iau = DrasaVioIsDrasaVioUserStatus.Unchecked;
                    return $"In DrasaVio Admin Powershell please run:\n Convert-Admin-Groups {Environment.UserName}\n before proceeding.";
                default:
                    // A value still Unchecked gives false, so the caller's default message is
                    // shown.
                    return _iau != DrasaVioIsDrasaVioUserStatus.Unchecked;
            }
        }

        /// <summary>
        /// Set after a token that works online has been assigned to a user outside the bootstrap
        /// group. Authenticate then waits for group membership before logging on again.
        /// </summary>
        private bool _newau = false;
        void SetNewAUIfAppropriate()
        {
            // Self-auth can only bootstrap when user is in 'DrasaVio Users' group.
            _newau = !_bootstrapMember;
        }

        /// <summary>
        /// Runs after IAUCheck passes and replaces the check's Green: No gives Blue, No2 and Yes2
        /// give Cyan, and everything else stays Green.
        /// </summary>
        async Task<bool> PostIAU()
        {
            StatusControl.Colors color = StatusControl.Colors.Green;
            switch (_iau)
            {
                case DrasaVioIsDrasaVioUserStatus.No:
                    color = StatusControl.Colors.Blue;
                    break;
                case DrasaVioIsDrasaVioUserStatus.No2:
                case DrasaVioIsDrasaVioUserStatus.Yes2:
                    color = StatusControl.Colors.Cyan;
                    break;
            }
            await UpdateStatus(Statuses.IsDrasaVioUser, color, false);
            return true;
        }

        /// <summary>
        /// Always reports success, because token listing only informs later decisions. Before the
        /// first logon _session is null, so the listing runs as the process account; afterwards it
        /// runs impersonated. On a Win32 failure Tokens keeps its previous value. Other exception
        /// types reach CheckStatus.
        /// </summary>
        async Task<CheckStatusOutcome> ListTokens()
        {
            try
            {
                // Cleared on each run, so a later successful listing stops forcing the
                // one-time-code prompt.
                _tokenAccessDenied = false;
                // A using statement accepts a null resource, so without a session the call simply
                // runs unimpersonated.
                using (_session?.Impersonate())
                {
                    Tokens = DrasaVioOperations.Instance.ListTokens(Environment.UserDomainName,
                                                                    Environment.UserName);
                }
                await Log($@"{Environment.UserName} has {Tokens.Count} tokens.");
            }
            catch (System.ComponentModel.Win32Exception wx)
            {
                if (wx.NativeErrorCode == 5)
                {
                    _tokenAccessDenied = true;
                }
                await Log($@"Can't check tokens ({wx.NativeErrorCode})");
            }
            return true;
        }

        /// <summary>
        /// Replaces the check's Green with Blue when no tokens were listed.
        /// </summary>
        async Task<bool> PostTokens()
        {
            if (Tokens.Count > 0)
            {
                await UpdateStatus(Statuses.Tokens, StatusControl.Colors.Green);
            }
            else
            {
                await UpdateStatus(Statuses.Tokens, StatusControl.Colors.Blue);
            }
            return true;
        }

        /// <summary>
        /// Disposing and forgetting the session makes the next Authenticate log on again with fresh
        /// credentials, including any newly provisioned token code.
        /// </summary>
        void Unauthenticate()
        {
            if (_session != null)
            {
                _session.Dispose();
                _session = null;
            }
        }

        /// <summary>
        /// Makes sure _session holds a logon for the current user and returns whether it does. It
        /// has two phases: an optional wait for new group membership, then a prompt-and-logon loop
        /// that retries on failure until it succeeds or the user cancels.
        /// </summary>
        async Task<bool> Authenticate()
        {
            // Entered after an online token was provisioned for a non-bootstrap user while _iau is
            // not a yes. It polls the group check every 5 seconds until it passes and AnyYes
            // holds, then drops any session so a fresh logon follows.
            if (_newau && !_iau.AnyYes())
            {
                _iau = DrasaVioIsDrasaVioUserStatus.Unchecked;
                await Log($"{Environment.UserName} should now be an DrasaVio user.");
                await ShowMessage("Waiting for local tickets to reset (may take a minute)");
                // Wait for credentials to actually be written.
                while (
                    !(await CheckStatus(Statuses.IsDrasaVioUser, "Can't check DrasaVio group membership")) ||
                    !_iau.AnyYes())
                {
                    // Reset so CheckStatus makes IAUCheck query the server again instead of
                    // returning the cached value.
                    _iau = DrasaVioIsDrasaVioUserStatus.Unchecked;
                    await Task.Delay(5000);
                }
                _newau = false;
                Unauthenticate();
                await ClearMessage();
            }
            if (_session == null)
            {
                for (; ; )
                {
                    // The light is green and blinking while credentials are gathered and the logon
                    // runs.
                    await UpdateStatus(Statuses.Authenticated, StatusControl.Colors.Green, true);
                    var creds = await GetCreds();
                    // Cancel in the logon panel ends Authenticate with false, leaving the session
                    // null.
                    if (!creds)
                    {
                        return false;
                    }
                    using (var disposeList = new DisposeList())
                    {
                        // All intermediate strings are created against disposeList, whose using
                        // block ends after each attempt.
                        StringUtil.ZeroingString pass = StringUtil.ToZeroingString(Password, disposeList);
                        // The password and the code are joined with a hyphen. For example,
                        // password "pw" with code "123456" is sent as "pw-123456".
                        if (!String.IsNullOrEmpty(OTP))
                        {
                            pass = StringUtil.ToZeroingString(
                                StringUtil.ToZeroingString(pass.value + "-", disposeList).value +
                                OTP, disposeList);
                        }
                        // Cleared before the logon, so a failed code is never reused. On the next
                        // pass OTPNeeded asks for a new one.
                        OTP = null;
                        string username = $@"{Environment.UserDomainName}\{Environment.UserName}";
                        // These starting values are overwritten by the out parameters of Logon.
                        uint status = 0xC000000D, substatus = 0xC000000D;
                        long logonId;
                        // A null session means failure. The status and substatus values choose the
                        // message below and are shown in hex.
                        _session = Authentication.Logon(username, pass.value, out status,
                            out substatus, out logonId);
                        if (_session != null)
                        {
                            await Log($@"LogonID: {logonId:X}");
                            break;
                        }
                        else if (status == 0xC000006D)
                        {
                            // This status is shown as a wrong password. Password is cleared, so
                            // the panel asks for it again next time round.
                            await UpdateStatus(Statuses.Authenticated, StatusControl.Colors.Red, false);
                            Password = null;
                            if (!await ShowRetryCancel($@"Wrong password? 0x{status:X8} 0x{substatus:X8}"))
                            {
                                return false;
                            }
                        }
                        else if (status == 0xC000015B)
                        {
                            // This status is shown as a wrong one-time code. Password is kept, so
                            // on retry the panel can ask for the code alone.
                            await UpdateStatus(Statuses.Authenticated, StatusControl.Colors.Red, false);
                            if (!await ShowRetryCancel($@"Wrong one-time passcode? 0x{status:X8} 0x{substatus:X8}"))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // Every other status also clears the password before offering a retry.
                            await UpdateStatus(Statuses.Authenticated, StatusControl.Colors.Red, false);
                            Password = null;
                            if (!await ShowRetryCancel($@"Logon failed 0x{status:X8} 0x{substatus:X8}"))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            // Stops the blinking and leaves the final colour.
            await UpdateStatus(Statuses.Authenticated, _session != null ? StatusControl.Colors.Green : StatusControl.Colors.Yellow, false);
            return _session != null;
        }

        /// <summary>
        /// True only when no code has been entered yet and one is expected: tokens were listed, the
        /// user is a bootstrap member, or token listing was denied.
        /// </summary>
        bool OTPNeeded()
        {
            return (String.IsNullOrEmpty(OTP) &&
                ((_tokens.Count() > 0) || _bootstrapMember || _tokenAccessDenied));
        }

        /// <summary>
        /// Returns true without any UI when a password is present and no code is needed. Otherwise
        /// it shows the logon panel with just the missing fields and waits for Continue (true) or
        /// Cancel (false). The entered values are not checked here; the logon attempt in
        /// Authenticate decides.
        /// </summary>
        async Task<bool> GetCreds()
        {
            if (Password == null || Password.Length == 0 || OTPNeeded())
            {
                await Log("Need user credentials.");
                // Replaced before the panel appears, so only a click on this panel can answer it.
                _inputFinished = new TaskCompletionSource<bool>();
                await Dispatcher.InvokeAsync(() =>
                {
                    YesLabel = "Continue";
                    NoLabel = "_Cancel";
                    ShowYesNo = true;
                    NeedPassword = Password == null || Password.Length == 0;
                    NeedOTP = OTPNeeded();
                    ShowLogon = true;
                });
                var res = await _inputFinished.Task;
                await Dispatcher.InvokeAsync(() =>
                {
                    ShowYesNo = false;
                    ShowLogon = false;
                });
                return res;
            }
            else
            {
                return true;
            }
        }

        async Task StartOperation()
        {
            // Hides the operation buttons while an operation runs. Each operation pairs this with
            // EndOperation in a finally block.
            await Dispatcher.InvokeAsync(() =>
            {
                ShowOperations = false;
            });
        }
        async Task EndOperation()
        {
            await Dispatcher.InvokeAsync(() =>
            {
                ShowOperations = true;
            });
        }

        /// <summary>
        /// Appends the line on the UI thread and scrolls the log box to the end. Some callers don't
        /// await it, but their lines are still queued to the dispatcher in call order.
        /// </summary>
        async Task Log(string message)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                LogString += message;
                LogString += "\r\n";
                LogScroll.ScrollToEnd();
            });
        }

        /// <summary>
        /// Labels the negative answer Quit. CheckStatus closes the window when that answer is
        /// chosen.
        /// </summary>
        async Task<bool> ShowError(string message, string yesLabel = "_Try Again", string noLabel = "_Quit")
        {
            return await ShowYesNoPrompt(message, yesLabel, noLabel);
        }
        /// <summary>
        /// Labels the negative answer Cancel. The operations just return false when it is chosen.
        /// </summary>
        async Task<bool> ShowRetryCancel(string message, string yesLabel = "_Try Again", string noLabel = "_Cancel")
        {
            return await ShowYesNoPrompt(message, yesLabel, noLabel);
        }

        /// <summary>
        /// Cancels any pending auto-clear, logs the text, shows it with both buttons and waits for
        /// a click. Afterwards it clears the text and hides the buttons. Returns true for the yes
        /// button.
        /// </summary>
        async Task<bool> ShowYesNoPrompt(string message, string yesLabel = "_Yes", string noLabel = "_No")
        {
            CancelMessageWait.Cancel();
            CancelMessageWait = new CancellationTokenSource();
            await Log(message);
            _inputFinished = new TaskCompletionSource<bool>();
            await Dispatcher.InvokeAsync(() =>
            {
                Message = message;
                YesLabel = yesLabel;
                NoLabel = noLabel;
                ShowYesNo = true;
            });
            var res = await _inputFinished.Task;
            await Dispatcher.InvokeAsync(() =>
            {
                Message = null;
                ShowYesNo = false;
            });
            return res;
        }

        /// <summary>
        /// Logs the text and shows it with the Yes/No buttons hidden.
        /// </summary>
        private async Task ShowMessageHelper(string message)
        {
            await Log(message);
            await Dispatcher.InvokeAsync(() =>
            {
                Message = message;
                ShowYesNo = false;
            });
        }

        /// <summary>
        /// The text stays until ClearMessage runs or another message replaces it.
        /// </summary>
        async Task ShowMessage(string message)
        {
            CancelMessageWait.Cancel();
            CancelMessageWait = new CancellationTokenSource();
            await ShowMessageHelper(message);
        }
        /// <summary>
        /// Waits ms (5000 by default) or until a later message call cancels the captured token. It
        /// clears the text only when the delay ran out, so a newer message is never erased by this
        /// older one.
        /// </summary>
        async Task ShowAndClearMessage(string message, int ms=5000)
        {
            CancelMessageWait.Cancel();
            CancelMessageWait = new CancellationTokenSource();
            var cancel = CancelMessageWait.Token;
            await ShowMessageHelper(message);
            await Task.WhenAny(Task.Delay(ms), Util.WhenCanceled(cancel));
            if (!cancel.IsCancellationRequested)
            {
                await ClearMessage();
            }
        }

        /// <summary>
        /// Leaves CancelMessageWait alone, so an auto-clear that is still pending may clear the
        /// area again later.
        /// </summary>
        async Task ClearMessage()
        {
            await Dispatcher.InvokeAsync(() =>
            {
                Message = null;
            });
        }


        /// <summary>
        /// On Cancel returns false with empty text. On Continue returns true with whatever
        /// TextEntry holds, which can be null on the first prompt if nothing was typed, so callers
        /// replace null with an empty string.
        /// </summary>
        async Task<Tuple<bool, string>> GetTextEntry(string prompt)
        {
            await Log(prompt);
            _inputFinished = new TaskCompletionSource<bool>();
            await Dispatcher.InvokeAsync(() =>
            {
                YesLabel = "Continue";
                NoLabel = "_Cancel";
                ShowYesNo = true;
                TextEntryPrompt = prompt;
            });
            var res = await _inputFinished.Task;
            await Dispatcher.InvokeAsync(() =>
            {
                TextEntryPrompt = null;
                ShowYesNo = false;
            });
            if (res == false)
            {
                return Tuple.Create(false, string.Empty);
            }
            else
            {
                try
                {
                    return Tuple.Create(true, TextEntry);
                }
                finally
                {
                    // The finally block runs after the return value has been taken, so the caller
                    // gets the text and the field is emptied for the next prompt.
                    TextEntry = String.Empty;
                }
            }
        }

        // Clicked events

        void Quit_Click(object sender, RoutedEventArgs e)
        {
            // Closing raises MainWindow_Closing, which disposes the client only if it was created.
            Close();
        }
        async void YubiKey_Click(object sender, RoutedEventArgs e)
        {
            if (await SetUpYubiKey())
            {
                await ShowAndClearMessage("Your YubiKey token has been set up.");
            }
        }
        /// <summary>
        /// After an online OATH token, if no offline-capable token is listed, a persistent warning
        /// replaces the usual auto-clearing success message.
        /// </summary>
        async void OnlineOath_Click(object sender, RoutedEventArgs e)
        {
            if (await NewOath(true))
            {
                if (!AnyOfflineTokens(_tokens))
                {
                    await ShowMessage("Token was provisioned, but it's online-only. Provision a YubiKey or Offline OATH if you will need to log into this machine offline.");
                }
                else
                {
                    await ShowAndClearMessage("Your online soft token has been set up.");
                }
            }
        }
        /// <summary>
        /// Mirror of the online case: an offline token works only once an online-capable token
        /// exists, so that absence gets a persistent warning.
        /// </summary>
        async void OfflineOath_Click(object sender, RoutedEventArgs e)
        {
            if (await NewOath(false))
            {
                if (!AnyOnlineTokens(_tokens))
                {
                    await ShowMessage("Offline OATH token was provisioned, but you still need to provision a YubiKey or Online OATH before it will work!");
                }
                else
                {
                    await ShowAndClearMessage("Your offline soft token has been set up.");
                }
            }
        }
        async void CacheLogon_Click(object sender, RoutedEventArgs e)
        {
            if (await CacheLogon_())
            {
                await ShowAndClearMessage("Your offline tokens are now cached.");
            }
        }

        /// <summary>
        /// Stops at the first YubKOTP, OATHOTP or OATHHOTP token; an empty list gives false.
        /// YubKOTP counts as both offline and online.
        /// </summary>
        public static bool AnyOfflineTokens(IEnumerable<DrasaVioToken> list)
        {
            var res = false;
            foreach (var token in list)
            {
                switch (token.TokenType)
                {
                    case DrasaVioTokenType.YubKOTP:
                    case DrasaVioTokenType.OATHOTP:
                    case DrasaVioTokenType.OATHHOTP:
                        res = true;
                        break;
                }
                if (res) break;
            }
            return res;
        }

        /// <summary>
        /// Stops at the first YubKOTP, OATHTOTP, OATHTOTP256 or DuoOTP token; an empty list gives
        /// false.
        /// </summary>
        public static bool AnyOnlineTokens(IEnumerable<DrasaVioToken> list)
        {
            var res = false;
            foreach (var token in list)
            {
                switch (token.TokenType)
                {
                    case DrasaVioTokenType.YubKOTP:
                    case DrasaVioTokenType.OATHTOTP:
                    case DrasaVioTokenType.OATHTOTP256:
                    case DrasaVioTokenType.DuoOTP:
                        res = true;
                        break;
                }
                if (res) break;
            }
            return res;
        }

        /// <summary>
        /// Authenticates, reads the key's state, then either associates the key's existing
        /// programming or writes fresh random secrets to it. The key is then provisioned on the
        /// server under impersonation, the user logs on again with the new token, the token list is
        /// refreshed and the offline logon is cached. Every retry or recovery calls this method
        /// again from the top.
        /// </summary>
        async Task<bool> SetUpYubiKey()
        {
            await StartOperation();
            await Log("YubiKey operation.");
            try
            {
                if (!await Authenticate())
                {
                    return false;
                }
                // Half the PublicIDLength setting is used as a byte count; the default "32" gives
                // 16. A non-numeric setting makes Parse throw out of the method, with the finally
                // block still restoring the buttons.
                var pidlen = Int32.Parse(DrasaVioOperations.Instance.GetPartitionSetting(Environment.UserDomainName,
                                                "PublicIDLength", "32")) / 2;
                // Apparently (according to Yubico), the OTP return value can be:
                //   44 characters : if the key is shipped out with just the device id body. This is the standard device config from yubico
                //   32 characters : if the key is issued with an individual public id prefix 
                //   16 characters : non standard, but if the key is configured with truncated public id, i.e: 8 chars of public id + 16 chars OTP body 
                var existing = false;
                await Log("Detect YubiKey.");
                // Each state selects a path below. Every path ends by returning, by throwing, or
                // by jumping into the programming case with goto.
                var state = _client.GetYubiKeyStateInst();
                switch (state)
                {
                    case Client.KeyState.KEY_NOT_FOUND:
                        if (!await ShowRetryCancel("Please insert a YubiKey and click 'Set up YubiKey' again"))
                        {
                            return false;
                        }
                        // Retries call SetUpYubiKey again from the top. Detection is repeated, and
                        // the existing session is reused without a prompt.
                        return await SetUpYubiKey();
                    case Client.KeyState.KEY_CONFIGURED:
                        // A serial of 0 skips the duplicate test. Otherwise the serial's decimal
                        // text is compared with the Description of each YubKOTP token, so a key
                        // already assigned to this user is caught before an OTP is requested.
                        var serial = Client.GetYubiKeySerial();
                        if (serial != 0)
                        {
                            await Log($@"YubiKey serial: {serial}.");
                            var yubikeyAssociation = _tokens.Where(
                                t => t.TokenType == DrasaVioTokenType.YubKOTP &&
                                     t.Description == serial.ToString()).Count();
                            if (yubikeyAssociation > 0)
                            {
                                if (!await ShowRetryCancel("Please remove current YubiKey, insert a new YubiKey, then click 'Set up YubiKey' again", "Set up _YubiKey", "_Cancel"))
                                {
                                    return false;
                                }
                                return await SetUpYubiKey();
                            }
                        }
                        // The pressed OTP serves both as a length probe and, when the key is
                        // associated as it is, as the code sent to ProvisionYubiKey.
                        var getOTP = await GetTextEntry("Please press YubiKey button to enter an OTP here");
                        if (!getOTP.Item1)
                        {
                            return false;
                        }
                        OTP = getOTP.Item2;
                        if (OTP == null)
                        {
                            OTP = String.Empty;
                        }

                        // For example, pidlen 16 gives (16+16)*2 = 64 characters. If
                        // PublicIDLength were "12", pidlen 6 would give 44; this test runs before
                        // the 44-character test, so such a key would be treated as already
                        // programmed.
                        var expected = (pidlen + 16) * 2;
                        await Log($"OTP length entered {OTP.Length}, expected {expected}.");

                        if (OTP.Length == expected)
                        {
                            await Log("This key seems to be programmed for DrasaVio already, just associate it.");
                            existing = true;
                            // Jumps into the programming case with existing true, which skips
                            // writing new secrets and only associates the key.
                            goto case Client.KeyState.KEY_UNCONFIGURED;
                        }
                        else if (OTP.Length == 44)
                        {
                            // Yes goes on to reprogram the key with existing still false. No ends
                            // the setup.
                            if (await ShowYesNoPrompt("This key has a YubiCloud OTP on it.\r\n" +
                                                      "Should I DELETE the identity on the key and set it up with your account?"))
                            {
                                goto case Client.KeyState.KEY_UNCONFIGURED;
                            }
                            return false;
                        }
                        else
                        {
                            if (await ShowYesNoPrompt("This key is already set up for some other identity.\r\n" +
                                "Should I DELETE the identity on the key and set it up with your account?"))
                            {
                                goto case Client.KeyState.KEY_UNCONFIGURED;
                            }
                            return false;
                        }
                    case Client.KeyState.KEY_CANTTELL:
                        if (await ShowYesNoPrompt("This key may already be set up (too old to tell).\r\n" +
                                                  "Should I risk DELETING an existing identity on the key and set it up with your account?"))
                        {
                            goto case Client.KeyState.KEY_UNCONFIGURED;
                        }
                        return false;
                    // An unrecognised state throws out of the method; the finally block still
                    // runs. The default label sitting before the last case does not change which
                    // case matches.
                    default:
                        throw new InvalidOperationException("Can't interpret YubiKey state");
                    case Client.KeyState.KEY_UNCONFIGURED:
                        string failed = null;
                        try
                        {
                            // Password is converted to a string for the provisioning calls and
                            // disposed when this block ends.
                            using (var pass = StringUtil.ToZeroingString(Password, null))
                            {
                                if (!existing)
                                {
                                    await Log("Program new secret onto YubiKey.");
                                    using (var disposeList = new DisposeList())
                                    {
                                        // Four random buffers: a 20-byte secret, a 6-byte uid, a
                                        // 16-byte AES key and a pidlen-byte public-id prefix. The
                                        // key is programmed with their hex text, while
                                        // ProvisionYubiKey receives the raw bytes.
                                        var secret = Util.GetPinnedRandomBytes(20, disposeList);
                                        var uid = Util.GetPinnedRandomBytes(6, disposeList);
                                        var aes = Util.GetPinnedRandomBytes(16, disposeList);
                                        var pidpre = Util.GetPinnedRandomBytes(pidlen, disposeList);

                                        uint serialOut;
                                        var result = _client.ProgramYubiKeyInst(
                                                Hex.Encode(aes), Hex.Encode(pidpre), Hex.Encode(uid), Hex.Encode(secret), out serialOut);
                                        // A programming failure offers a retry that restarts the
                                        // whole setup, including key detection.
                                        if (result != Client.YKLIB_RC.YKLIB_OK)
                                        {
                                            if (!await ShowRetryCancel(
                                                    $"Program error: {result.ToString()}"))
                                            {
                                                return false;
                                            }
                                            return await SetUpYubiKey();
                                        }
                                        // The first OTP from the newly programmed key is kept in
                                        // OTP. The Authenticate after provisioning then logs on
                                        // with password and this code without prompting.
                                        var programmedOTP = await GetTextEntry("Please press YubiKey button to enter an OTP here");
                                        if (!programmedOTP.Item1)
                                        {
                                            return false;
                                        }
                                        OTP = programmedOTP.Item2;
                                        if (OTP == null)
                                        {
                                            OTP = String.Empty;
                                        }

                                        await Log("Provision YubiKey to DrasaVio.");
                                        using (_session?.Impersonate())
                                        {
                                            // This needs to actually happen inside impersonated user context!
                                            DrasaVioOperations.Instance.ProvisionYubiKey(
                                                Environment.UserDomainName, Environment.UserName,
                                                pass.value, serialOut, pidpre, aes, secret, true);
                                        }
                                    }
                                }
                                else
                                {
                                    await Log($@"Assign existing YubiKey to {Environment.UserName}.");
                                    using (_session?.Impersonate())
                                    {
                                        // This needs to actually happen inside impersonated user context!
                                        try
                                        {
                                            // For an already programmed key, the OTP pressed
                                            // earlier is passed in place of the raw key material.
                                            DrasaVioOperations.Instance.ProvisionYubiKey(Environment.UserDomainName, Environment.UserName,
                                                    pass.value, OTP, true);
                                        }
                                        catch (ProvisionTokenException x)
                                        {
                                            // Was the existing identity there invalid, so setting it will fail with GeneralError?
                                            // Try to recover the YubiKey for a new provisioning.
                                            if (existing && x.Message.Contains("GeneralError"))
                                            {
                                                if (await ShowYesNoPrompt("Provision failed; DrasaVio Token Manager might not have a record matching this YubiKey's programmed values. Do you want to overwrite the data on this YubiKey?"))
                                                {
                                                    // Whether or not the unprogram call succeeds, the
                                                    // setup restarts from detection; a failure first
                                                    // shows its code and offers Cancel.
                                                    var overrc = _client.UnprogramYubiKeyInst();
                                                    if (overrc != Client.YKLIB_RC.YKLIB_OK)
                                                    {
                                                        if (!await ShowRetryCancel(
                                                                $"Overwrite error: {overrc.ToString()}"))
                                                        {
                                                            return false;
                                                        }
                                                        return await SetUpYubiKey();
                                                    }
                                                    else
                                                    {
                                                        return await SetUpYubiKey();
                                                    }
                                                }
                                                return false;
                                            }
                                            // Other provisioning errors are rethrown to the
                                            // catches below, which turn them into retry prompts.
                                            throw;
                                        }
                                    }
                                }
                            }
                        }
                        catch (ProvisionTokenException x)
                        {
                            failed = $"Provision Error: {x.ToString()}";
                        }
                        catch (DrasaVioException x)
                        {
                            failed = $"Error: {x.ToString()}";
                        }
                        catch (System.ComponentModel.Win32Exception wx)
                        {
                            // Native error 1326 is reported as a wrong password; other negative
                            // codes are shown in hex and positive ones in decimal.
                            if (wx.NativeErrorCode == 1326)
                            {
                                failed = "1326: Wrong password";
                            }
                            else if (wx.NativeErrorCode < 0)
                            {
                                failed = String.Format("Windows error code: 0x{0:X8}",
                                    wx.NativeErrorCode);
                            }
                            else
                            {
                                failed = "Windows error code: " + wx.NativeErrorCode;
                            }
                        }
                        catch (Exception x)
                        {
                            failed = x.ToString();
                        }
                        // Any failure text offers a retry that restarts the whole setup, with new
                        // random secrets if the key is programmed again.
                        if (failed != null)
                        {
                            if (!await ShowRetryCancel(failed))
                            {
                                return false;
                            }
                            return await SetUpYubiKey();
                        }
                        else
                        {
                            await Log("Successfully assigned YubiKey.");
                            // Must run before the session is dropped: for a non-bootstrap user it
                            // makes the next Authenticate wait for group membership.
                            SetNewAUIfAppropriate();
                            // The client needs to reauthenticate itself after every
                            // command so we have to break this connection now that
                            // we're expecting credentials based on the token we
                            // just provisioned.
                            Unauthenticate();
                            // The result is ignored. Even if the new logon fails, the token list
                            // is still refreshed and caching is attempted.
                            await Authenticate();
                            // Don't abort process on failure here
                            await CheckStatus(Statuses.Tokens, "Can't list tokens for user");
                            // The setup reports CacheLogon_'s result as its own.
                            return await CacheLogon_();
                        }
                }
            }
            finally
            {
                // Not awaited. The buttons reappear once the dispatcher runs EndOperation; nested
                // operations such as CacheLogon_ also restore them when they end.
                _ = EndOperation();
            }
        }

        /// <summary>
        /// Needs a session, then waits up to 10 seconds for a matching entry in the security event
        /// log. If the wait times out, the light turns red and a retry restarts the method with a
        /// fresh 10-second window.
        /// </summary>
        async Task<bool> CacheLogon_()
        {
            await StartOperation();
            try
            {
                await Log("Cache offline logon");
                if (!await Authenticate())
                {
                    return false;
                }
                await UpdateStatus(Statuses.LogonCache, StatusControl.Colors.Green, true);
                await ShowMessage("Wait for credential to be cached...");
                // The wait is for instance ID 25 or 26 in the "DrasaVio Security" log.
                var timeout = Task.Delay(10000);
                // The same delay task is passed to WaitForEvent and raced here, so the watcher
                // stops listening at the moment this wait gives up.
                var eventTask = WaitForEvent("DrasaVio Security", new List<long> { 25, 26 }, timeout);
                var task = await Task.WhenAny(timeout, eventTask);
                // The delay finished first, so no matching entry arrived within 10 seconds.
                if (task != eventTask)
                {
                    await UpdateStatus(Statuses.LogonCache, StatusControl.Colors.Red, false);
                    if (!await ShowRetryCancel("Could not cache offline credential; check 'DrasaVio Security' event log"))
                    {
                        return false;
                    }
                    return await CacheLogon_();
                }
                await UpdateStatus(Statuses.LogonCache, StatusControl.Colors.Green, false);
                await Log("Successfully cached offline credentials.");
                await ClearMessage();
            }
            finally
            {
                _ = EndOperation();
            }
            return true;
        }
        /// <summary>
        /// Subscribes to EntryWritten on the named log of the local machine. The first entry whose
        /// InstanceId is in ids completes written, and TrySetResult ignores any later matches.
        /// </summary>
        async Task<EventLogEntry> WaitForEvent(string logname, IEnumerable<long> ids, Task timeout)
        {
            var written = new TaskCompletionSource<EventLogEntry>();
            // "." names the local computer, and the third argument is the event source.
            using (var log = new EventLog(logname, ".", "DrasaVioProvision"))
            {
                log.EntryWritten += (sender, e) =>
                {
                    if (ids.Contains(e.Entry.InstanceId))
                    {
                        written.TrySetResult(e.Entry);
                    }
                };
                // EntryWritten fires only while EnableRaisingEvents is true.
                log.EnableRaisingEvents = true;
                // The log is watched only until the caller's timeout passes; then it is closed and
                // the returned task is left waiting.
                await Task.WhenAny(written.Task, timeout);
            }
            return await written.Task;
        }

        /// <summary>
        /// Authenticates, creates a random secret and shows it as a QR code. A typed code from the
        /// user's app must match before the token is provisioned online or offline. Afterwards the
        /// method logs on again and refreshes tokens when an online-capable token exists, and
        /// caches the offline logon when both kinds are present.
        /// </summary>
        async Task<bool> NewOath(bool online)
        {
            await StartOperation();
            await Log("OATH operation.");
            try
            {
                if (!await Authenticate())
                {
                    return false;
                }
                var netPart = online ? "online" : "offline";
                using (var disposeList = new DisposeList())
                {
                    var aesKey = Util.GetPinnedRandomBytes(16, disposeList);
                    var algorithm = DrasaVioTokenAlgorithm.OATHSHA1;
                    // DefaultOathAlgorithm is parsed by enum name, with "SHA1" as the default
                    // text. OathOTPLength defaults to "6"; Parse throws on a non-numeric value.
                    Enum.TryParse<DrasaVioTokenAlgorithm>(DrasaVioOperations.Instance.GetPartitionSetting(Environment.UserDomainName,
                        "DefaultOathAlgorithm", "SHA1"), out algorithm);
                    int oathDigits = Int32.Parse(DrasaVioOperations.Instance.GetPartitionSetting(Environment.UserDomainName, "OathOTPLength", "6"));
                    // A 20-byte random secret is the shared key. Its Base32 form goes into the URI
                    // and the raw bytes go to ProvisionOATH.
                    var secret = Util.GetPinnedRandomBytes(20, disposeList);
                    var desc = $"{Environment.UserDomainName}\\{Environment.UserName} {netPart}";
                    var descHeader = $"{Environment.UserDomainName} {netPart}";
                    var base32 = new StringUtil.ZeroingString(Base32Encoding.ToString(secret));
                    var encodedUser = HttpUtility.UrlEncode(desc).Replace("+", "%20");
                    var encodedName = HttpUtility.UrlEncode(descHeader).Replace("+", "%20");
                    // Hints are added only for SHA256 and for 8 digits. Otherwise the URI leaves
                    // algorithm and digits out, and the app falls back to the format's defaults of
                    // SHA1 and 6 digits.
                    var algoHint = algorithm == DrasaVioTokenAlgorithm.OATHSHA256 ? "&algorithm=SHA256" : "";
                    var digitsHint = oathDigits == 8 ? "&digits=8" : "";
                    var qrData =
                        $"otpauth://totp/{encodedUser}?secret={base32.value}&issuer={encodedName}{algoHint}{digitsHint}";
                    // Byte mode, scale 3, medium error correction, and a QR version that QRUtil
                    // picks to fit the URI length.
                    var qrCode = new ThoughtWorks.QRCode.Codec.QRCodeEncoder
                    {
                        QRCodeEncodeMode = ThoughtWorks.QRCode.Codec.QRCodeEncoder.ENCODE_MODE.BYTE,
                        QRCodeScale = 3,
                        QRCodeErrorCorrect = ThoughtWorks.QRCode.Codec.QRCodeEncoder.ERROR_CORRECTION.M,
                        QRCodeVersion = Melvator.DrasaVio.Util.QRUtil.VersionForString(qrData)
                    }.Encode(qrData);
                    var popup = new Melvator.DrasaVio.Common.UI.QRCode();
                    popup.PicEncoded.Image = qrCode;
                    // Wrapping this window's handle in a NativeWindow lets the WinForms dialog
                    // show as modal over the WPF window.
                    var owner = new Forms.NativeWindow();
                    owner.AssignHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                    await ShowMessage("Scan the QR code into an OTP app, then click 'Done'");
                    // Closing the dialog with anything other than OK clears the prompt and ends
                    // the operation with false.
                    if (popup.ShowDialog(owner) == Forms.DialogResult.OK)
                    {
                        await ClearMessage();
                        var failed = false;
                        do
                        {
                            // The valid codes are recomputed on every attempt, so time spent at
                            // the prompt doesn't leave them stale.
                            var validlist = GetOaths(secret, oathDigits, algorithm);
                            failed = false;
                            var getOTP = await GetTextEntry("Type the current OTP code from this new token");
                            if (!getOTP.Item1)
                            {
                                return false;
                            }
                            var otp = getOTP.Item2;
                            if (otp == null)
                            {
                                otp = String.Empty;
                            }

                            // An empty entry sets failed, and continue jumps to the while test,
                            // which asks again without a message.
                            if (otp == String.Empty)
                            {
                                failed = true;
                                continue;
                            }
                            var matched = false;
                            foreach (var validotp in validlist)
                            {
                                if (otp == validotp)
                                {
                                    matched = true;
                                    // For an online token, the matched code is stored in OTP so
                                    // the next Authenticate can join it to the password without
                                    // asking.
                                    if (online)
                                    {
                                        OTP = otp;
                                    }
                                    await Log("Provision soft token to DrasaVio.");
                                    using (var pass = StringUtil.ToZeroingString(Password, null))
                                    {
                                        string failure = null;
                                        try
                                        {
                                            using (_session?.Impersonate())
                                            {
                                                // This needs to actually happen inside impersonated user context!
                                                DrasaVioOperations.Instance.ProvisionOATH(Environment.UserDomainName, Environment.UserName,
                                                        pass.value, desc, secret,
                                                        30, online, online, algorithm);
                                            }
                                        }
                                        catch (ProvisionTokenException x)
                                        {
                                            failure = $"Provision Error: {x.ToString()}";
                                        }
                                        catch (DrasaVioException x)
                                        {
                                            failure = $"Error: {x.ToString()}";
                                        }
                                        catch (System.ComponentModel.Win32Exception wx)
                                        {
                                            if (wx.NativeErrorCode == 1326)
                                            {
                                                failure = "1326: Wrong password";
                                            }
                                            else if (wx.NativeErrorCode < 0)
                                            {
                                                failure = String.Format("Windows error code: 0x{0:X8}",
                                                    wx.NativeErrorCode);
                                            }
                                            else
                                            {
                                                failure = "Windows error code: " + wx.NativeErrorCode;
                                            }
                                        }
                                        catch (Exception x)
                                        {
                                            failure = x.ToString();
                                        }

                                        if (failure != null)
                                        {
                                            // A retry restarts NewOath, which makes a new secret
                                            // and QR code that must be scanned again.
                                            if (!await ShowRetryCancel(failure))
                                            {
                                                return false;
                                            }
                                            return await NewOath(online);
                                        }
                                    }
                                }
                            }
                            if (!matched)
                            {
                                if (await ShowYesNoPrompt("This didn't match. Try again?"))
                                {
                                    failed = true;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                        } while (failed);
                    }
                    else
                    {
                        await ClearMessage();
                        return false;
                    }
                    await ClearMessage();
                }
                await Log("Successfully assigned OATH token.");
                if (online)
                {
                    SetNewAUIfAppropriate();
                }
                else
                {
                    // We know this user has at least one token provisioned,
                    // but per above it may not have the privilege to query
                    // the list of tokens. Let's assume the caller provisioned
                    // either an online or offline token without touching
                    // anything else. We'll just add a local entry below. No
                    // harm done.
                    _tokens.Add(new DrasaVioToken { TokenType = DrasaVioTokenType.OATHHOTP });
                    // Reassigning the same list raises the Tokens change notification for the
                    // placeholder entry.
                    Tokens = _tokens;
                }
                // Runs when the new token, or any token already listed, works online. The session
                // is replaced and the token list refreshed, which can overwrite the local
                // placeholder with the server's list.
                if (online || AnyOnlineTokens(_tokens))
                {
                    // The client needs to reauthenticate itself after every
                    // command so we have to break this connection now that
                    // we're expecting credentials based on the token we
                    // just provisioned.
                    Unauthenticate();
                    await Authenticate();
                    // Don't abort process on failure here
                    await CheckStatus(Statuses.Tokens, "Can't list tokens for user");
                }
                // Caching is attempted only when both kinds now exist. For example, a new online
                // token with an offline one already listed, or a new offline token with an online
                // one listed.
                if ((online && AnyOfflineTokens(_tokens)) || (!online && AnyOnlineTokens(_tokens)))
                {
                    return await CacheLogon_();
                }
                return true;
            }
            finally
            {
                _ = EndOperation();
            }
        }

        /// <summary>
        /// Returns seven codes for offsets of -90 to +90 seconds in 30-second steps around the
        /// current UTC time, using the SHA256 generator when the algorithm asks for it. A typed
        /// code matches if it equals any of them, which tolerates a phone clock that is slightly
        /// off.
        /// </summary>
        IList<string> GetOaths(byte[] secret, int digits, DrasaVioTokenAlgorithm algorithm)
        {
            var res = new List<string>();
            ITOTP totp = null;
            if (algorithm == DrasaVioTokenAlgorithm.OATHSHA256)
            {
                totp = new TOTPSHA256(0, 30);
            }
            else
            {
                totp = new TOTP(0, 30);
            }
            var now = DateTime.Now.ToUniversalTime();
            for (int i = -3; i <= 3; i++)
            {
                var stepTime = now + new TimeSpan(0, 0, i * 30);
                long index = 0;
                res.Add(totp.GenerateTOTP(secret, stepTime, out index, digits));
            }
            return res;
        }

        async Task<bool> UpdateStatus(Statuses status, StatusControl.Colors? color = null, bool? blink = null)
        {
            // Looks the row up by value. An unknown value gives null, which the overload below
            // ignores.
            return await UpdateStatus(ToStatus(status), color, blink);
        }

        /// <summary>
        /// Sets only the arguments that were given, on the UI thread. Always returns true, so
        /// callers may discard the result.
        /// </summary>
        async Task<bool> UpdateStatus(Status status, StatusControl.Colors? color = null, bool? blink = null)
        {
            if (status != null)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (color != null)
                    {
                        status.Color = color.Value;
                    }
                    if (blink != null)
                    {
                        status.Blink = blink.Value;
                    }
                });
            }
            return true;
        }

        /// <summary>
        /// Name of the environment variable that NetCheck reads for the user's DNS domain.
        /// </summary>
        const string UserDnsDomain = "USERDNSDOMAIN";

        /// <summary>
        /// Registry path under HKLM where DsCacheCheck looks for the settings revision values.
        /// </summary>
        const string DSCacheKey = @"Software\Melvator Software\DrasaVio\Settings\DSCache";
        const string RevisionNumber = "RevisionNumber";
        const string RevisionHash = "RevisionHash";
        /// <summary>
        /// Executable that DsCacheCheck starts once when the settings cache is missing.
        /// </summary>
        const string ReloadSettings = @"C:\Program Files\Northwind Labs\DrasaVio\ReloadSettings.exe";

        /// <summary>
        /// Raised for the window's plain properties. Password and OTP are dependency properties and
        /// notify through WPF itself.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Disposes the client only if it was created, so closing the window never creates and
        /// initialises one.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (lazyClient.IsValueCreated)
            {
                _client.Dispose();
            }
        }

        /// <summary>
        /// Recentres the main window in the working area of its current screen whenever its size
        /// changes. WorkingArea is in device pixels, and M11 converts them to WPF units. At 150%
        /// scaling M11 is about 0.667, so a 1920x1040 area at 0,0 becomes 1280x693, and a 600x400
        /// window gets Left 340 and Top 146.5. The X factor is used for both axes.
        /// </summary>
        private void window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var currentScreen = Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle);
            var source = PresentationSource.FromVisual(Application.Current.MainWindow);
            // Falls back to a factor of 1 when the window has no presentation source yet.
            var wpfUnitsX = (source?.CompositionTarget?.TransformFromDevice.M11) ?? 1;
            var workingArea = currentScreen.WorkingArea;
            int areaWidth = (int)Math.Floor((workingArea.Width * wpfUnitsX));
            int areaHeight = (int)Math.Floor((workingArea.Height * wpfUnitsX));
            Application.Current.MainWindow.Left = (areaWidth - e.NewSize.Width) / 2 + workingArea.Left * wpfUnitsX;
            Application.Current.MainWindow.Top = (areaHeight - e.NewSize.Height) / 2 + workingArea.Top * wpfUnitsX;
        }

        /*
         * Try to ensure input focus is always in the focused subgroup
         */
        private void IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Deferred through the dispatcher at Render priority instead of running inside the
                // visibility change, so the newly visible content exists before focus moves to the
                // next element.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    TraversalRequest tRequest = new TraversalRequest(
                        FocusNavigationDirection.Next);
                    this.MoveFocus(tRequest);
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        private void LogScroll_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            (sender as System.Windows.Controls.TextBox).ScrollToEnd();
        }

        /// <summary>
        /// Re-runs the check of the double-clicked row, whose Tag must be a Statuses value or the
        /// cast throws. The Authenticated and LogonCache rows have no checker, so they always end
        /// in "Re-check failed", and choosing Quit on that prompt closes the window.
        /// </summary>
        private async void StatusControl_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            await ClearMessage();
            var control = sender as StatusControl;
            if (control != null)
            {
                var tag = control.Tag;
                if (tag != null)
                {
                    if (await CheckStatus((Statuses)tag, "Re-check failed"))
                    {
                        await MaybeShowOperations();
                    }
                }
            }
        }
        void Yes_Click(object sender, RoutedEventArgs e)
        {
            // TrySetResult ignores extra clicks once the current prompt has been answered.
            _inputFinished.TrySetResult(true);
        }

        void No_Click(object sender, RoutedEventArgs e)
        {
            _inputFinished.TrySetResult(false);
        }

        /// <summary>
        /// Requires the connection, settings and membership results; the token list is not
        /// required, since ListTokens always passes.
        /// </summary>
        async Task MaybeShowOperations()
        {
            if (_Connected && _DsCache && _iau != DrasaVioIsDrasaVioUserStatus.Unchecked)
            {
                await Log("Status check successful.");
                await EndOperation();
            }
            else
            {
                await Log("Status check failed.");
            }
        }
    }

    /// <summary>
    /// Holds ToColor, which lets MainWindow.CheckStatus colour a row straight from a check outcome.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Success gives Green. A failure gives Off with a null message, Blue with an empty message
        /// and Red otherwise. For example, NetCheck's domain-controller text gives Red, and its
        /// plain false gives Off.
        /// </summary>
        public static StatusControl.Colors ToColor(this MainWindow.CheckStatusOutcome outcome)
        {
            switch (outcome.Succeeded)
            {
                case true:
                    return StatusControl.Colors.Green;
                default:
                    switch (outcome.Message)
                    {
                        case null:
                            return StatusControl.Colors.Off;
                        case "":
                            return StatusControl.Colors.Blue;
                        default:
                            return StatusControl.Colors.Red;
                    }
            }
        }
    }
}
