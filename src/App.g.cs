#pragma warning disable 1591

namespace FT710Remote {
    
    
    /// <summary>
    /// App
    /// </summary>
    public class App : System.Windows.Application {
        
        private System.Threading.Mutex _instance;

        private System.Threading.EventWaitHandle _activate;

        private System.Threading.RegisteredWaitHandle _activationWait;

        private bool _ownsInstance;

        private bool _contentLoaded;

        /// <summary>
        /// How the previous run ended, as reported by the session recorder when this run started.
        /// </summary>
        public static FT710Remote.Infrastructure.UncleanShutdown PreviousUncleanShutdown { get; private set; }

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Headless OmniRig server launch: run the server and exit without creating a main window.
            if (FT710Remote.OmniRig.OmniRigServerHost.IsServerLaunch(e.Args))
            {
                this.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                int serverCode = FT710Remote.OmniRig.OmniRigServerHost.Run(FT710Remote.OmniRig.OmniRigServerHost.PortFrom(e.Args));
                this.Shutdown(serverCode);
                return;
            }
            if (FT710Remote.OmniRig.OmniRigServerHost.TryRunCommandLine(e.Args, out int adminCode))
            {
                this.Shutdown(adminCode);
                return;
            }
            if (FT710Remote.Infrastructure.FirewallSetup.TryRunCommandLine(e.Args, out int firewallCode))
            {
                this.Shutdown(firewallCode);
                return;
            }
            FT710Remote.Infrastructure.StartupTrace.Begin();
            FT710Remote.Infrastructure.StartupTrace.StartWatchdog(this.Dispatcher, System.TimeSpan.FromSeconds(8), System.TimeSpan.FromMinutes(3));
            FT710Remote.Infrastructure.StartupTrace.Mark("fonts and dialog chrome");
            FT710Remote.Infrastructure.UiFontSetting.Load();
            FT710Remote.Infrastructure.UiTypography.Initialize();
            FT710Remote.Infrastructure.DialogChrome.Initialize();
            this.DispatcherUnhandledException += (_, args) =>
            {
                if (args.Exception is System.ComponentModel.Win32Exception wex && wex.NativeErrorCode == 1400)
                {
                    string stack = wex.StackTrace;
                    if (stack?.Contains("PopupControlService") == true)
                    {
                        FT710Remote.Infrastructure.SessionRecorder.Log("ignored a WPF tooltip error (invalid window handle while the pointer moved)");
                        args.Handled = true;
                        return;
                    }
                }
                FT710Remote.Radio.ModSourceSession.ForCrashRestore?.TryRestoreForCrash(System.TimeSpan.FromSeconds(1));
                string folder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "FT710Remote");
                string path = System.IO.Path.Combine(folder, "crash.log");
                try
                {
                    System.IO.Directory.CreateDirectory(folder);
                    System.IO.File.AppendAllText(path, $"{System.DateTime.UtcNow:O}\r\n{args.Exception}\r\n\r\n");
                }
                catch
                {
                }
                FT710Remote.Infrastructure.SessionRecorder.MarkAppError(args.Exception);
                if (System.Windows.MessageBox.Show("710 Console encountered an unexpected problem and must close.\n\nA crash report (crash.log) was saved in your 710 Console settings folder. Please send it to the developer so it can be fixed.\n\nOpen the folder now?", "710 Console", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Error) == System.Windows.MessageBoxResult.Yes)
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                    }
                    catch
                    {
                    }
                }
                args.Handled = true;
                this.Shutdown(-1);
            };

            FT710Remote.Infrastructure.StartupTrace.Mark("single-instance check");
            this._instance = new System.Threading.Mutex(true, @"Local\FT710Remote.SingleInstance.Dev", out this._ownsInstance);
            this._activate = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, @"Local\FT710Remote.Activate.Dev");
            if (!this._ownsInstance)
            {
                FT710Remote.Infrastructure.StartupTrace.Mark("another 710 Console is already running: activating it and exiting");
                this._activate.Set();
                this.Shutdown();
                return;
            }
            // Decide whether the previous run ended cleanly before this run starts recording.
            FT710Remote.Infrastructure.StartupTrace.Mark("session recorder");
            PreviousUncleanShutdown = FT710Remote.Infrastructure.SessionRecorder.Begin(Infrastructure.UpdateService.CurrentVersion.ToString(3));
            FT710Remote.Infrastructure.MemoryWatch.Start();
            // Trim the GPU shader caches left by earlier runs, then keep trimming them while running.
            FT710Remote.Infrastructure.GpuShaderCacheTrim.TrimPending();
            FT710Remote.Infrastructure.GpuShaderCacheTrim.Start();
            System.AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var ex = args.ExceptionObject as System.Exception;
                if (ex == null)
                {
                    return;
                }
                try
                {
                    System.IO.File.AppendAllText(System.IO.Path.Combine(FT710Remote.Infrastructure.SessionRecorder.Folder, "crash.log"), $"{System.DateTime.UtcNow:O} (background thread)\r\n{ex}\r\n\r\n");
                }
                catch
                {
                }
                FT710Remote.Infrastructure.SessionRecorder.MarkAppError(ex);
                if (args.IsTerminating)
                {
                    try
                    {
                        FT710Remote.Radio.ModSourceSession.ForCrashRestore?.TryRestoreForCrash(System.TimeSpan.FromSeconds(1));
                    }
                    catch
                    {
                    }
                }
            };
            this._activationWait = System.Threading.ThreadPool.RegisterWaitForSingleObject(this._activate, (_, _) =>
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    if (this.MainWindow is not {} window)
                    {
                        return;
                    }

                    if (window.WindowState == System.Windows.WindowState.Minimized)
                    {
                        window.WindowState = System.Windows.WindowState.Normal;
                    }

                    window.Show();
                    window.Activate();
                });
            },
                null,
                System.Threading.Timeout.Infinite,
                executeOnlyOnce: false);
            FT710Remote.Infrastructure.StartupTrace.Mark("creating main window");
            var main = new MainWindow();
            this.MainWindow = main;
            if (FT710Remote.Infrastructure.BuildFlavor.IsDev)
            {
                main.Title = (main.Title?.Length > 0 ? "710 Console DEV — " + main.Title.Replace("710 Console — ", "") : "710 Console DEV") + "   [DEV BUILD - PUBLIC UPDATES DISABLED]";
            }
            this.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            FT710Remote.Infrastructure.StartupTrace.Mark("showing main window");
            main.Show();
            FT710Remote.Infrastructure.StartupTrace.Mark("main window shown");
            if (!FT710Remote.Infrastructure.BuildFlavor.IsDev && !FT710Remote.Infrastructure.BetaNotice.Acknowledged)
            {
                var notice = new FT710Remote.Infrastructure.BetaNoticeWindow { Owner = main };
                if (notice.ShowDialog() != true)
                {
                    this.Shutdown();
                    return;
                }
            }
            base.OnStartup(e);
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            if (this._ownsInstance)
            {
                // Mark as a clean exit only when the single instance actually ran; a second
                // copy that exits immediately must not overwrite the first one's status.
                FT710Remote.Infrastructure.SessionRecorder.EndClean();
            }
            this._activationWait?.Unregister(null);
            this._activate?.Dispose();
            if (this._ownsInstance)
            {
                this._instance?.ReleaseMutex();
            }
            this._instance?.Dispose();
            base.OnExit(e);
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.31.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/710Console-DEV;component/app.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\App.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.31.0")]
        public static void Main() {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

#pragma warning restore 1591
