/*
 * Menu, toolbar and combo-box handlers for the main window. Each handler reads or changes the
 * shared MainViewModel (through Vm or DataContext) and the two spectrum displays, Scope and
 * CwScope, or it opens a dialog. Several handlers guard against controls that are still null or
 * settings that are not yet restored, because selection events can fire while the window is being
 * built. Diagnostic zips are built in one place and used both by the saved report and by the
 * problem-report window. Update offers, the scope check and the freeware notice each allow only
 * one window on screen at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FT710Remote.Infrastructure;
using FT710Remote.ViewModels;

namespace FT710Remote;

public partial class MainWindow : Window
{
    private async void SaveScopeImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG image|*.png",
            FileName = $"FT710-scope-{DateTime.Now:yyyyMMdd-HHmmss}.png"
        };

        // Anything other than a confirmed save, including closing the dialog, ends the handler
        // before any capture work is done.
        if (dialog.ShowDialog(this) is not true)
        {
            return;
        }

        try
        {
            System.Windows.Media.Imaging.BitmapSource image;

            if (Scope.Direct3DEnabled)
            {
                // The GPU path returns raw pixels, so the row stride is width * 4 bytes. For
                // example, a 1200-pixel-wide capture has rows of 4800 bytes.
                var (width, height, pixels) = await Scope.CaptureGpuPixels();
                // The GPU capture is BGRA, handed over straight as Bgra32 at 96 dpi.
                image = System.Windows.Media.Imaging.BitmapSource.Create(
                    width, height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
            }
            else
            {
                // Render at the panel's real pixel density so scaled (125%/150%) displays
                // do not come out blurry.
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(Scope);
                // Math.Max keeps each side at least 1 pixel, because a RenderTargetBitmap cannot
                // be zero-sized when the panel is collapsed. For example, 800.4 DIPs at a scale of
                // 1.25 gives 1000.5, which Ceiling rounds up to 1001.
                var pixelWidth = Math.Max(1, (int)Math.Ceiling(Scope.ActualWidth * dpi.DpiScaleX));
                var pixelHeight = Math.Max(1, (int)Math.Ceiling(Scope.ActualHeight * dpi.DpiScaleY));
                var wpfImage = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    pixelWidth, pixelHeight, dpi.PixelsPerInchX, dpi.PixelsPerInchY,
                    System.Windows.Media.PixelFormats.Pbgra32);
                wpfImage.Render(Scope);
                image = wpfImage;
            }

            // Both capture paths meet here. The image is written as a single-frame PNG and
            // overwrites any existing file of that name.
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using var stream = System.IO.File.Create(dialog.FileName);
            encoder.Save(stream);
        }
        catch (Exception exception)
        {
            // The handler is async void, so any failure (GPU capture, file creation or encoding)
            // must be caught here or it would reach the dispatcher. The user only sees the
            // exception text.
            MessageBox.Show(this, exception.Message, "Scope Screenshot", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void ToggleAudioDisplays_Click(object sender, RoutedEventArgs e)
    {
        Vm.ShowAudioDisplays = !Vm.ShowAudioDisplays;
    }

    private void OscTime_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is loading, before OscDisplay is assigned, so
        // the handler does nothing then.
        if (OscDisplay == null)
        {
            return;
        }

        // The Tag is parsed with the invariant culture, so a value such as "0.5" reads the same on
        // a comma-decimal system. A missing or unreadable Tag leaves the current time base
        // unchanged.
        if (OscTimeCombo?.SelectedItem is ComboBoxItem item
            && double.TryParse(item.Tag?.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            OscDisplay.TimeMs = value;
        }
    }

    private void OscGain_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (OscDisplay == null)
        {
            return;
        }

        if (OscGainCombo?.SelectedItem is ComboBoxItem item
            && double.TryParse(item.Tag?.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            // This uses the same invariant parsing as the time combo. A bad Tag keeps the previous
            // sensitivity.
            OscDisplay.VerticalSensitivity = value;
        }
    }

    private void UiFps_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The handler leaves early while Scope is still unassigned during load, and when the Tag
        // is not a whole number.
        if (Scope == null
            || UiFpsCombo?.SelectedItem is not ComboBoxItem item
            || !int.TryParse(item.Tag?.ToString(), out var fps))
        {
            return;
        }

        // The value is stored first and then read back, so both scopes get what the setting holds
        // after Set, not the raw Tag.
        FT710Remote.Scope.RenderFrameRateSetting.Set(fps);
        Scope.PresentationFps = CwScope.PresentationFps
            = FT710Remote.Scope.RenderFrameRateSetting.Fps;
    }

    private async System.Threading.Tasks.Task CheckForUpdatesQuietlyAsync()
    {
        // PublicUpdatesEnabled is checked first so that no delay or network call is made at all.
        if (!UpdateService.PublicUpdatesEnabled)
        {
            return; // dev build: never go looking, and never show an offer
        }

        // Let the first screen draw and the radio connect before any network call, and
        // keep it quiet: an update that is not there is not announced.
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(4));
        // ignoreSkipped is false here and true in the menu check. This background check returns
        // null when no update is to be offered.
        var update = await UpdateService.CheckAsync(ignoreSkipped: false);
        // The window may have closed during the wait or the network call, so no offer is shown
        // once it is no longer loaded.
        if (update == null || !IsLoaded)
        {
            return;
        }

        ShowUpdateWindow(update);
    }

    // One window at a time, so several offers never end up waiting for a decision.
    private void ShowUpdateWindow(UpdateInfo info)
    {
        // If an UpdateWindow is already open anywhere in the application, it is brought forward
        // and no second one is created.
        var existing = Application.Current.Windows.OfType<UpdateWindow>().FirstOrDefault();
        if (existing != null)
        {
            existing.Activate();
            return;
        }

        // Before the installer runs, make sure the radio is no longer transmitting.
        var window = new UpdateWindow(info, () => (DataContext as MainViewModel)?.EnsureTransmitStoppedForShutdown())
        {
            Owner = this,
        };
        // The window is shown modally and owned by this window, so the main window stays blocked
        // until the offer is answered.
        window.ShowDialog();
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (!UpdateService.PublicUpdatesEnabled)
        {
            // A build with public updates turned off explains this and stops, so a manual check
            // can never reach the update service.
            MessageBox.Show(this,
                "DEV BUILD - PUBLIC UPDATES DISABLED\n\nThis is a private development build (" +
                UpdateService.CurrentVersion.ToString(3) + "). It will not check for, " +
                "offer, or install the public release, so the public installer can never " +
                "replace this executable.",
                "Updates", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The manual check passes ignoreSkipped: true, unlike the quiet startup check, and it
        // shares ShowUpdateWindow with that check.
        var update = await UpdateService.CheckAsync(ignoreSkipped: true);
        if (update == null)
        {
            // ToString(3) shows three version components, for example 1.4.2, leaving out the
            // fourth.
            MessageBox.Show(this,
                "You are running the latest version (" +
                UpdateService.CurrentVersion.ToString(3) + ").",
                "Updates", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ShowUpdateWindow(update);
    }

    // Opens the legal notice already shipped in the install folder.
    private void Licence_Click(object sender, RoutedEventArgs e)
        => LegalNotices.ShowDocument(this, "Licence agreement", "EULA.txt");

    /// <summary>
    /// Classic layout means both mode flags are false. Spectrum mode differs only by setting
    /// IsFlexLayout.
    /// </summary>
    private void ClassicMode_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        vm.IsCbMode = false;
        vm.IsFlexLayout = false;
    }

    private void SpectrumMode_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        vm.IsCbMode = false;
        vm.IsFlexLayout = true;
    }

    private void CbMode_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // CB Mode and the FLEX / Maestro layout share the main window and collapse the
        // same panels: only one of them can be active at once.
        vm.IsFlexLayout = false;

        // Clicking CB Mode while it is already on only clears the FLEX layout flag, which has
        // already happened above, and then stops.
        if (vm.IsCbMode)
        {
            return;
        }

        // The legal notice appears only while CbNoticeShown is false. The flag is set after the
        // box is closed, so later activations go straight to CB Mode.
        if (!vm.CbNoticeShown)
        {
            MessageBox.Show(this,
                "CB Mode shows the 11 m CB channels and tunes the radio to them. " +
                "Receiving works on any FT-710.\n\n" +
                "The FT-710 only transmits on CB if it has been modified to, and whether " +
                "you may transmit there depends on your country's CB rules. That is your " +
                "responsibility.",
                "CB Mode", MessageBoxButton.OK, MessageBoxImage.Information);
            vm.CbNoticeShown = true;
        }

        vm.IsCbMode = true;
    }

    private void AudioCheck_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // The report text is taken once when the window opens. It is refreshed only by the Check
        // again button.
        var text = new TextBox
        {
            Text = vm.AudioReport(),
            IsReadOnly = true,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = (System.Windows.Media.Brush)FindResource("Panel"),
            Foreground = (System.Windows.Media.Brush)FindResource("Text1"),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10),
        };

        var copy = new Button
        {
            Content = "Copy report",
            Padding = new Thickness(14, 4, 14, 4),
            Margin = new Thickness(0, 8, 8, 0),
        };

        var check = new Button
        {
            Content = "Check again",
            Padding = new Thickness(14, 4, 14, 4),
            Margin = new Thickness(0, 8, 0, 0),
        };

        // A successful copy changes the button label to Copied. Check again resets the label so it
        // never refers to an older report.
        copy.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(text.Text);
                copy.Content = "Copied";
            }
            catch
            {
                // Clipboard refused: the report can still be read and retyped.
            }
        };

        check.Click += (_, _) =>
        {
            // The report is built again from the view model, and the text box content is replaced
            // in place.
            text.Text = vm.AudioReport();
            copy.Content = "Copy report";
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        buttons.Children.Add(copy);
        buttons.Children.Add(check);

        // The buttons are docked to the bottom and added before the text box. As the last child,
        // the text box fills the remaining space.
        var dock = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(buttons);
        dock.Children.Add(text);

        var window = new Window
        {
            Title = "710 Console — Audio check",
            Owner = this,
            Width = 760,
            Height = 560,
            Content = dock,
            Background = (System.Windows.Media.Brush)FindResource("Bg"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Show is used instead of ShowDialog, so the main window stays usable while the report is
        // open, and several report windows can exist.
        window.Show();
    }

    private System.Threading.Tasks.Task<FT710Remote.Diagnostics.DiagnosticReportResult> CreateDiagnosticZipAsync(
        MainViewModel vm, string? folder = null)
    {
        FT710Remote.Diagnostics.DisplayDiagnosticState displayState;
        try
        {
            // The frequency text blocks and controls are captured by label. Any capture failure is
            // turned into an Unavailable state below, so the report is still produced.
            displayState = FT710Remote.Diagnostics.DisplayDiagnosticCapture.Capture(this,
                ("VFO-A display", VfoAFrequencyText),
                ("VFO-B display", VfoBFrequencyText),
                ("VFO-A frequency", VfoAFrequency),
                ("VFO-B frequency", VfoBFrequency));
        }
        catch (Exception exception)
        {
            displayState = FT710Remote.Diagnostics.DisplayDiagnosticState.Unavailable(exception.Message);
        }

        // The snapshot combines view-model state with the scope's renderer status. The with
        // expression copies it and replaces only Display with the captured display state.
        var diagnostics = vm.CreateDiagnosticSnapshot(
                Scope.Direct3DEnabled,
                Scope.GpuError,
                Scope.LayeredError,
                Scope.PresentedFrames,
                Scope.UploadLatencyMs)
            with
            {
                Display = displayState
            };

        // A null folder leaves the output location to DiagnosticReportService. The problem-report
        // path passes ProblemReport.Folder instead.
        return new FT710Remote.Diagnostics.DiagnosticReportService().CreateAsync(diagnostics, folder);
    }

    private void CwMemoriesPc_Click(object sender, RoutedEventArgs e) => Vm.UseRadioCwMemories = false;

    private void CwMemoriesRadio_Click(object sender, RoutedEventArgs e) => Vm.UseRadioCwMemories = true;

    private void CwKeyingPortMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Opened events from child items bubble up to this handler. Only the event raised by this
        // menu itself is handled, so nested levels are not rebuilt.
        if (sender is not MenuItem menu || !ReferenceEquals(e.OriginalSource, menu))
        {
            return;
        }

        // The list is rebuilt on every open, so ports that appeared or vanished since the last
        // open show up. The current selection is shown as a check mark.
        menu.Items.Clear();
        foreach (var port in Vm.CwKeyingPorts)
        {
            var item = new MenuItem
            {
                Header = port.Display,
                IsCheckable = true,
                IsChecked = Equals(port, Vm.SelectedCwKeyingPort),
            };
            item.Click += (_, _) => Vm.SelectedCwKeyingPort = port;
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        // The last item is a disabled entry that shows the keying port status text.
        menu.Items.Add(new MenuItem { Header = Vm.CwKeyingPortStatus, IsEnabled = false });
    }

    private void CatPortMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The parent can surface after its own Items are populated and bubble here.
        // Handling that event inserted the same ports into both levels indefinitely.
        if (sender is not MenuItem menu || !ReferenceEquals(e.OriginalSource, menu))
        {
            return;
        }

        // Connection state is read once, so the refresh decision and the enabled state of every
        // item agree for this open.
        var connected = Vm.IsConnected;
        if (!connected)
        {
            // Ports are only re-enumerated while disconnected, so the list of an active connection
            // is left alone.
            Vm.RefreshPorts();
        }
        menu.Items.Clear();

        foreach (var port in Vm.Ports)
        {
            var item = new MenuItem
            {
                Header = port.Display,
                IsCheckable = true,
                IsChecked = Equals(port, Vm.SelectedPort),
                IsEnabled = !connected,
            };
            item.Click += (_, _) => Vm.SelectedPort = port;
            menu.Items.Add(item);
        }

        // With no ports, a disabled placeholder replaces the empty list. The separator and Setup
        // Assistant still follow.
        if (Vm.Ports.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "No COM ports found", IsEnabled = false });
        }

        menu.Items.Add(new Separator());
        if (connected)
        {
            menu.Items.Add(new MenuItem
            {
                Header = "Disconnect to change the CAT port",
                IsEnabled = false,
            });
        }
        else if (FT710Remote.Cat.PortDiscovery.MultipleRadios(Vm.Ports))
        {
            // Two radios can answer the same ID query (another FT-710, an FTDX10...),
            // so pick deliberately rather than letting a scan settle the question.
            menu.Items.Add(new MenuItem
            {
                Header = "More than one Yaesu radio found: pick the FT-710's port, then Connect",
                IsEnabled = false,
            });
        }

        // Setup Assistant is always the last entry, whatever the connection state or port count.
        var setup = new MenuItem { Header = "Setup Assistant…" };
        setup.Click += OpenSetup_Click;
        menu.Items.Add(setup);
    }

    private void CwGuide_Click(object sender, RoutedEventArgs e)
    {
        var window = new CwGuideWindow { Owner = this };
        window.ShowDialog();
    }

    private void PaddleSettings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new PaddleSettingsWindow(Vm.Paddle.Settings) { Owner = this };
        // New paddle settings are applied only when the dialog returns true. Cancelling keeps the
        // current settings.
        if (dialog.ShowDialog() == true)
        {
            Vm.Paddle.Settings = dialog.Result;
        }
    }

    private void AmplifierOutput_Click(object sender, RoutedEventArgs e)
        => EditFrequencyOutput(Vm.Amplifier, "Amplifier");

    private void TunerOutput_Click(object sender, RoutedEventArgs e)
        => EditFrequencyOutput(Vm.Tuner, "Tuner");

    // Per-PC, not profile: the logger is on this PC even if the selected profile is not.
    private void ExternalLogger_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ExternalLoggerWindow(Vm.ExternalLogger) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            Vm.ExternalLogger = dialog.Result;
        }
    }

    /// <summary>
    /// This is shared by the amplifier and tuner items. The device string is passed to the dialog,
    /// and the result replaces the settings of whichever output was passed in.
    /// </summary>
    private void EditFrequencyOutput(AmplifierOutputViewModel output, string device)
    {
        var dialog = new AmplifierOutputWindow(output.Settings, output.Status, device)
        {
            Owner = this
        };
        if (dialog.ShowDialog() == true)
        {
            output.Settings = dialog.Result;
        }
    }

    // An input, not a report: the user chooses when to send, and can type the note
    // first instead of having it captured as an automatic crash.
    private async void ReportProblem_Click(object sender, RoutedEventArgs e)
    {
        // Let the menu close before the display capture looks at another window.
        await System.Threading.Tasks.Task.Delay(400);
        // A null message opens the report window with no pre-filled note.
        OpenProblemReport(null);
    }

    private void OpenProblemReport(string? initialMessage)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // The zip build starts before the window opens, and the window is given the task rather
        // than a finished path.
        Task<string>? zipPath;
        try
        {
            // If the zip build faults, t.Result rethrows inside the continuation, so the returned
            // task faults as well and does not yield a path.
            zipPath = CreateDiagnosticZipAsync(vm, FT710Remote.Diagnostics.ProblemReport.Folder)
                .ContinueWith(t => t.Result.ZipPath, TaskScheduler.Default);
        }
        catch (Exception exception)
        {
            // A synchronous failure, such as one from CreateDiagnosticSnapshot, becomes a faulted
            // task, so the report window still opens and receives the error.
            zipPath = Task.FromException<string>(exception);
        }

        var window = new FT710Remote.Diagnostics.ProblemReportWindow(
            zipPath, vm.CwContribution.Settings.InstallId, initialMessage)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    // Offered when the previous run did not close normally and is worth reporting.
    // Only for a serious shutdown, never a normal one, so it cannot turn into a nag.
    private void OfferUncleanShutdownReport()
    {
        // The pattern below is false both for a null marker and for one not marked WorthReporting.
        var marker = App.PreviousUncleanShutdown;
        if (marker is not { WorthReporting: true })
        {
            return;
        }

        // StartedUtc is converted to local time and shown as, for example, "3 Mar 14:07".
        var answer = MessageBox.Show(this,
            $"710 Console did not close normally last time (it was started " +
            $"{marker.StartedUtc.ToLocalTime():d MMM HH:mm}).\n\n" +
            $"{marker.Headline}.\n\n" +
            $"710 Console kept a record of what it was doing just before, and Windows' own record of the stop.\n\n" +
            $"Send a problem report to BRALEBEX so it can be looked into? You can add a note about what " +
            $"happened first.",
            "710 Console — did not close normally",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // The headline is pre-filled as the start of the user's note, ending with a prompt for
        // them to finish.
        OpenProblemReport($"{marker.Headline} while 710 Console was running. What I was doing at the time: ");
    }

    private async void CreateDiagnosticReport_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // The menu usually closes after Click, but leaving it enabled here would invite a
        // duplicate report if the popup remained open because of a focus quirk.
        var reportMenuItem = sender as MenuItem;
        if (reportMenuItem != null)
        {
            // The item is turned back on in the finally block, so a failed report never leaves it
            // disabled.
            reportMenuItem.IsEnabled = false;
        }

        try
        {
            // Let the menu close before a visual tree walk and WPF render capture.
            await System.Threading.Tasks.Task.Delay(400);

            var result = await CreateDiagnosticZipAsync(vm);
            // Warnings do not stop the report. Only their count is shown, for example "2
            // section(s) reported unavailable data".
            var warningText = result.Warnings.Count == 0
                ? ""
                : $"\n\n{result.Warnings.Count} section(s) reported unavailable data; the rest of the report was still created.";

            if (MessageBox.Show(
                    this,
                    "Diagnostic report created successfully.\n\n" + result.ZipPath +
                    warningText +
                    "\n\nIt includes pictures of the 710 Console window and the Windows settings that affect it. No data was uploaded or sent.\n\nOpen the containing folder?",
                    "710 Console — Diagnostic Report",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // The path is quoted in the /select argument, so Explorer opens the folder with
                // the zip selected even when the path has spaces.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe",
                    "/select,\"" + result.ZipPath + "\"")
                {
                    UseShellExecute = true
                });
            }
        }
        catch (Exception exception)
        {
            // Any failure, from the delay through the zip build or the Explorer launch, ends here
            // with the exception message.
            MessageBox.Show(
                this,
                "The diagnostic report could not be created.\n\n" + exception.Message,
                "710 Console — Diagnostic Report",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            if (reportMenuItem != null)
            {
                reportMenuItem.IsEnabled = true;
            }
        }
    }

    private void ScopeCheck_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // The check needs a locally connected radio (LocalRadio), so remote sessions get an
        // explanation and nothing else.
        if (!viewModel.IsLocalSession)
        {
            MessageBox.Show(this, "The scope check looks at a radio plugged into this PC. In remote mode, run it on the station PC.", "Scope check", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // At most one scope check window is kept in _scopeCheck. An open, loaded one is activated
        // instead of creating another.
        if (_scopeCheck is { IsLoaded: true })
        {
            _scopeCheck.Activate();
            return;
        }

        _scopeCheck = new FT710Remote.Scope.ScopeCheckWindow(viewModel.LocalRadio) { Owner = this };
        // The field is cleared on Closed, so the next click builds a fresh window.
        _scopeCheck.Closed += (_, _) => _scopeCheck = null;
        _scopeCheck.Show();
    }

    private void HelpTips_Click(object sender, RoutedEventArgs e)
    {
        var window = new HelpTipsWindow { Owner = this };
        window.ShowDialog();
    }

    private void UserGuide_Click(object sender, RoutedEventArgs e) => UserGuideWindow.ShowGuide();

    // Double-click a logbook row to open it for editing, the way every logger works.
    private void LogRow_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Vm.Logbook.HistoryCommand.CanExecute(null))
        {
            Vm.Logbook.HistoryCommand.Execute(null);
        }
        // The double-click is marked handled even when the command cannot run, so it does not
        // travel further up the tree.
        e.Handled = true;
    }

    // Once-only, and only when the announcement is actually switched on
    private void ShowFreewareAnnouncementOnce()
    {
        // The notice is skipped before load, in dev builds, and whenever
        // FreewareAnnouncement.ShouldShow returns false.
        if (!IsLoaded || BuildFlavor.IsDev || !FreewareAnnouncement.ShouldShow())
        {
            return;
        }

        // Only one of these should ever be on screen.
        if (Application.Current.Windows.OfType<FreewareAnnouncementWindow>().Any())
        {
            return;
        }

        // Show is non-modal, so the notice does not block the main window.
        new FreewareAnnouncementWindow { Owner = this }.Show();
    }

    private void SayThanks_Click(object sender, RoutedEventArgs e)
    {
        new SupportWindow { Owner = this }.ShowDialog();
    }

    private void About_Click(object sender, RoutedEventArgs e)
        => LegalNotices.ShowAbout(
            this,
            typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "");

    // The averaging combo's Tag is a whole number, so it parses straight to int. The
    // contrast combo's is a decimal, so it is parsed as a float.
    private void LocalScope_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Scope == null || CwScope == null)
        {
            return;
        }

        // Both combos are read on every change, whichever one raised the event, so Scope and
        // CwScope always get the same averaging and contrast.
        if (AveragingCombo?.SelectedItem is ComboBoxItem avg
            && avg.Tag is string s && int.TryParse(s, out var n))
        {
            Scope.Averaging = CwScope.Averaging = n;
        }

        if (ContrastCombo?.SelectedItem is ComboBoxItem con
            && con.Tag is string cs && float.TryParse(cs,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var c))
        {
            Scope.Contrast = CwScope.Contrast = c;
        }

        // Saving happens after both values are applied. SaveScopeDisplayOptions ignores calls made
        // before the options have been restored.
        SaveScopeDisplayOptions();
    }

    private void SaveScopeDisplayOptions()
    {
        // Nothing is written until _scopeDisplayOptionsRestored is set, so selection events raised
        // while the combos are being set up cannot overwrite stored choices. A SelectedIndex of -1
        // (nothing selected) is also skipped.
        if (!_scopeDisplayOptionsRestored || ContrastCombo == null || ShadowOption == null
            || ContrastCombo.SelectedIndex < 0)
        {
            return;
        }

        // The contrast combo's index is stored rather than its parsed value, together with the
        // shadow check state and the peak selection.
        FT710Remote.Scope.ScopeDisplayOptionSetting.Set(
            ContrastCombo.SelectedIndex, ShadowOption.IsChecked == true, Vm.PeakSel);
    }

    private void SolidDepth_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider changes made before the stored depth has been restored are ignored, so the
        // initial slider value is never saved over it.
        if (!_solidDepthRestored)
        {
            return;
        }

        // The slider value is a percentage, so 35 is stored as 0.35. Both scopes are then redrawn
        // with the new depth.
        FT710Remote.Scope.ScopeLayoutSetting.SetSolidDepth(e.NewValue / 100.0);
        Scope?.InvalidateVisual();
        CwScope?.InvalidateVisual();
    }
}
