/*
 * Connects scope display options, view-model changes and the VFO frequency read-outs to the two
 * scope controls, Scope and CwScope, which are updated in pairs so the windowed and widescreen
 * layouts show the same state. Vm_PropertyChanged is the hub: it routes each notification to
 * transmit state, pan resets, TX level, level and peak settings, and a geometry sync that is
 * coalesced into one Render-priority pass through QueueScopeCenterSync and SyncScopeMarker. The
 * editable VFO read-outs drop their one-way binding on focus, keep per-box edit state in
 * _vfoEdits, blink the selected digit and rebind through RestoreVfoBinding when editing ends by
 * commit, Escape or focus loss. Settings-panel height is fitted after a deferred layout pass, with
 * a separate fixed budget for the audio workspace.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Media;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation.Peers;
using System.Windows.Threading;
using FT710Remote.Radio;
using FT710Remote.Infrastructure;
using FT710Remote.ViewModels;
using FT710Remote.Scope;
using FT710Remote.Themes;
using System.Linq;
using FT710Remote.Audio;
using Microsoft.Web.WebView2.Core;

namespace FT710Remote;

public partial class MainWindow : Window
{
    private void SolidColours_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The handler lives in the markup, so it can fire before the field is
        // assigned or while InitializeComponent is still restoring selections.
        if (!_solidDepthRestored || SolidColoursCombo.SelectedIndex < 0)
            return;
        // The selected index is what gets persisted, so the combo's item order defines the stored
        // value. The null-conditional calls let this run even if a scope field is not yet
        // assigned.
        ScopeLayoutSetting.SetSolidColours(SolidColoursCombo.SelectedIndex);
        Scope?.InvalidateVisual();
        CwScope?.InvalidateVisual();
    }

    private void SolidLiveFloor_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so comparing with true treats an indeterminate box as off.
        // Only the stored setting changes here; the two InvalidateVisual calls request a repaint
        // of each scope.
        ScopeLayoutSetting.SetSolidLiveFloor(SolidLiveFloorOption.IsChecked == true);
        Scope.InvalidateVisual();
        CwScope.InvalidateVisual();
    }

    private void TxMountain_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern as the other solid-style options: persist the flag, then repaint both
        // scopes.
        ScopeLayoutSetting.SetTxMountain(TxMountainOption.IsChecked == true);
        Scope.InvalidateVisual();
        CwScope.InvalidateVisual();
    }

    private void SolidSpectrum_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern: persist the flag, then repaint both scopes.
        ScopeLayoutSetting.SetSolidSpectrum(SolidSpectrumOption.IsChecked == true);
        Scope.InvalidateVisual();
        CwScope.InvalidateVisual();
    }

    private void GridOption_Click(object sender, RoutedEventArgs e)
    {
        // Explicit choice persisted for this theme. ApplyGridDefault covers the
        // case where no choice is stored, deferring to the theme.
        ScopeLayoutSetting.SetGrid(GridOption.IsChecked == true);
    }

    private void ApplyGridDefault()
    {
        // A stored choice wins; with none stored (null), the theme's UsesTsScope flag decides.
        // Setting IsChecked in code raises no Click, so ScopeOptions_Changed is called by hand to
        // push the value to both scopes and save it.
        GridOption.IsChecked = ScopeLayoutSetting.Grid ?? ThemeManager.UsesTsScope;
        ScopeOptions_Changed(GridOption, new RoutedEventArgs());
    }

    private void ScaleAtSeam_Click(object sender, RoutedEventArgs e)
    {
        // Only the setting is stored here; the scopes' own ScaleAtSeam flag is taken from this
        // checkbox in ScopeOptions_Changed.
        ScopeLayoutSetting.SetScaleAtSeam(ScaleAtSeamOption.IsChecked == true);
    }

    private void ScopeOptions_Changed(object sender, RoutedEventArgs e)
    {
        // The handler is wired in markup, so it can fire during InitializeComponent
        // before the controls (or this field) are assigned.
        if (Scope == null || CwScope == null || GridOption == null || AxisOption == null
            || FillOption == null || ShadowOption == null || ScaleAtSeamOption == null)
            return;
        // All five checkbox states are copied into each scope before its repaint, so the two
        // scopes never differ on these flags after this runs.
        foreach (var target in new[] { Scope, CwScope })
        {
            target.ShowGrid = GridOption.IsChecked == true;
            target.ShowAxis = AxisOption.IsChecked == true;
            target.ScaleAtSeam = ScaleAtSeamOption.IsChecked == true;
            target.ShowFill = FillOption.IsChecked == true;
            target.ShowShadows = ShadowOption.IsChecked == true;
            target.InvalidateVisual();
        }
        SaveScopeDisplayOptions();
    }

    // Single place both scopes transmit state flows through, so the windowed and
    // widescreen layouts stay consistent.
    private void SetScopeTransmitting(bool transmitting)
    {
        // Logs only on a real transition, compared against Scope alone; CwScope is set in the same
        // statement, so repeated IsTx notifications with the same value add no trace entries.
        if (Scope.Transmitting != transmitting)
            TxVisualTrace.Log("scope", transmitting);
        Scope.Transmitting = CwScope.Transmitting = transmitting;
    }

    // One-time CW guidance: it is an invitation, never a gate, offered at most
    // once per session.
    private bool _cwGuideOffered;

    private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Checked on both CwModeActive and IsConnected changes, so it triggers whichever of the
        // two becomes true last. The flag is set before the Due check, so a guide that is not due
        // is not asked again this session.
        if ((e.PropertyName == nameof(MainViewModel.CwModeActive)
             || e.PropertyName == nameof(MainViewModel.IsConnected))
            && Vm.CwModeActive && Vm.IsConnected && !_cwGuideOffered)
        {
            _cwGuideOffered = true;
            if (CwGuideWindow.Due)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Re-checked when the queued call finally runs at ApplicationIdle, because the
                    // window may have unloaded or CW mode may have ended in between.
                    if (IsLoaded && Vm.CwModeActive)
                        new CwGuideWindow { Owner = this }.ShowDialog();
                }), DispatcherPriority.ApplicationIdle);
        }

        if (e.PropertyName == nameof(MainViewModel.StepHz)) SyncScopeStep();
        if (e.PropertyName == nameof(MainViewModel.ActiveTab)
            || e.PropertyName == nameof(MainViewModel.TabPanelCollapsed))
            UpdateSettingsHeight();
        if (e.PropertyName == nameof(MainViewModel.EssbPresetOn))
            // The optional studio follows the switch; a later manual show/hide
            // is the operator's choice until they cross the preset again.
            Vm.WorkspaceShowsStudio = Vm.EssbPresetOn;
        if (e.PropertyName == nameof(MainViewModel.IsAudioWorkspace))
        {
            // Entering the audio workspace re-seeds studio visibility from the preset, overriding
            // an earlier manual show or hide.
            if (Vm.IsAudioWorkspace)
                Vm.WorkspaceShowsStudio = Vm.EssbPresetOn;
            // The windowed studio's meter ticks only while open.
            if (Vm.IsAudioWorkspace) _wsMeterTimer?.Start();
            else
            {
                _wsMeterTimer?.Stop();
                // Leaving the workspace ends a PTT held with the mouse through PttUp and clears
                // the flag, so no key-down outlives the workspace.
                if (_mousePttHeld) { _mousePttHeld = false; Vm.PttUp(); }
            }
            // Runs on both entering and leaving the workspace.
            ShowMeterFace();
        }
        if (e.PropertyName == nameof(MainViewModel.KeepTunedFrequencyCentred))
        {
            // Any latched DX viewport is released before the centring mode changes, so the new
            // mode starts from an unlatched view.
            ReleaseDxViewport();
            Scope.KeepTunedCentred = CwScope.KeepTunedCentred = Vm.KeepTunedFrequencyCentred;
        }
        if (e.PropertyName == nameof(MainViewModel.IsTx) || e.PropertyName == nameof(MainViewModel.AudioVisual))
        {
            // Raw TX audio feeds the TX scope and the TX-audio monitor.
            AfDisplay.Source = OscDisplay.Source = Vm.AudioVisual;
            AfDisplay.Transmitting = OscDisplay.Transmitting = Vm.IsTx;
            SetScopeTransmitting(Vm.IsTx);
        }
        if (e.PropertyName == nameof(MainViewModel.IsTx)
            || e.PropertyName == nameof(MainViewModel.PoMeterRaw)
            || e.PropertyName == nameof(MainViewModel.AlcMeterRaw))
        {
            // PoMeterRaw is nullable; with a reading during TX it is converted to watts and then
            // related to the TX power setting. In RX, or with no reading, the level is 0.
            float level = Vm.IsTx && Vm.PoMeterRaw is { } po
                ? TxVisualiserMath.Level(MeterCalibration.PowerWatts(po), Vm.TxPower.Value)
                : 0f;
            // ALC drive likewise drops to 0 outside TX, so a stale meter value cannot show while
            // receiving.
            float drive = Vm.IsTx
                ? (float)Vm.AlcFraction
                : 0f;
            Scope.TxLevel = CwScope.TxLevel = level;
            Scope.TxDrive = CwScope.TxDrive = drive;
        }
        if (e.PropertyName == nameof(MainViewModel.VfoADisplay)
            || e.PropertyName == nameof(MainViewModel.VfoBDisplay)
            || e.PropertyName == nameof(MainViewModel.ScopeModeSel)
            || e.PropertyName == nameof(MainViewModel.SpanSel))
        {
            // The values are snapshotted once so the comparisons below and the stored _pan* fields
            // see the same state.
            var vfoA = Vm.VfoADisplay;
            var vfoB = Vm.VfoBDisplay;
            var scopeMode = Vm.ScopeModeSel;
            var span = Vm.SpanSel;
            // The _pan* snapshot is not updated during TX, so changes made while transmitting are
            // compared against the pre-TX state once TX ends.
            if (!Vm.IsTx)
            {
                // centerMoved covers a switch from mode 0 or 1 (the previous mode) to mode 2 at
                // the same span while panning: e.g. _panMode 0, span unchanged, new mode 2 gives
                // true, and with unchanged VFOs no reset happens.
                bool panWindow = Scope.IsPanning && _panMode is 0 or 1;
                bool centerMoved = panWindow && scopeMode == 2 && span == _panSpan;
                bool changed = _panVfoA != vfoA || _panVfoB != vfoB;
                // A filter or split-TX drag suppresses the reset, yet the snapshot below is still
                // updated, so a change made under a drag never causes a later reset.
                if (!Scope.IsFilterDragging && !CwScope.IsFilterDragging
                    && !Scope.IsSplitTxDragging
                    && (changed || (!centerMoved && (_panMode != scopeMode || _panSpan != span))))
                {
                    Scope.ResetPan();
                    CwScope.ResetPan();
                }
                _panVfoA = vfoA;
                _panVfoB = vfoB;
                _panMode = scopeMode;
                _panSpan = span;
            }
        }
        if (e.PropertyName is nameof(MainViewModel.VfoADisplay)
            or nameof(MainViewModel.VfoBDisplay)
            or nameof(MainViewModel.IsConnected)
            or nameof(MainViewModel.IsVfoAActive)
            or nameof(MainViewModel.ScopeModeSel)
            or nameof(MainViewModel.ScopeWinLeft)
            or nameof(MainViewModel.FilterWidthHz)
            or nameof(MainViewModel.PassbandShiftHz)
            or nameof(MainViewModel.IsLowerSideband))
        {
            // VFO and mode metadata arrive on independent CAT loops. Batch their
            // property notifications into one visual geometry update.
            QueueScopeCenterSync();
        }
        if (e.PropertyName == nameof(MainViewModel.PeakSel))
            // User scope calibration follows the radio selection, not the theme seed.
            Scope.Peak = CwScope.Peak = Vm.PeakSel;
        if (e.PropertyName == nameof(MainViewModel.PeakSel))
            SaveScopeDisplayOptions();
        if (e.PropertyName == nameof(MainViewModel.LevelSel))
            Scope.LevelDb = CwScope.LevelDb =
                (float)Radio.RadioService.LevelDb(Vm.LevelSel);
        if (e.PropertyName == nameof(MainViewModel.IsConnected) && !Vm.IsConnected)
        {
            // On disconnect the shift-key PTT and any latched DX viewport are released, and both
            // scopes switch to demo only when the view model is in mock mode.
            _shiftPtt.Release();
            ReleaseDxViewport();
            Scope.Demo = Vm.IsMock;
            CwScope.Demo = Vm.IsMock;
        }
    }

    private void QueueScopeCenterSync()
    {
        // Coalesces bursts: while one operation is pending, further calls return at once. Nothing
        // is queued once the dispatcher has begun shutting down.
        if (_scopeCenterSyncOperation != null || Dispatcher.HasShutdownStarted) return;
        _scopeCenterSyncOperation = Dispatcher.BeginInvoke(
            DispatcherPriority.Render,
            () =>
            {
                // The field is cleared before syncing, so a notification raised during
                // SyncScopeCenter can queue a fresh pass instead of being dropped.
                _scopeCenterSyncOperation = null;
                if (IsLoaded) SyncScopeCenter();
            });
    }

    private void SyncScopeCenter()
    {
        SyncScopeMarker();
        Scope.InvalidateVisual();
        CwScope.InvalidateVisual();
    }

    private void LatchDxViewport()
    {
        // Latch and release always go to both scopes together so their viewports stay paired.
        Scope.LatchDxViewport();
        CwScope.LatchDxViewport();
    }

    private void ReleaseDxViewport()
    {
        Scope.ReleaseDxViewport();
        CwScope.ReleaseDxViewport();
    }

    private void ReanchorScopeViewport()
    {
        // Releasing the DX latch first means the following pan resets start from the unlatched
        // view.
        ReleaseDxViewport();
        Scope.ResetPan();
        CwScope.ResetPan();
    }

    /// <summary>
    /// Push the live VFO/mode state into both scopes: pan capability, TX passband
    /// edges, waterfall speed, level and the RX passband geometry. In mock mode the
    /// simulated scope window is pushed as well.
    /// </summary>
    private void SyncScopeMarker()
    {
        foreach (var target in new[] { Scope, CwScope })
        {
            // Panning is allowed only when connected and the scope is in mode 2.
            target.CanPan = Vm.IsConnected && Vm.ScopeModeSel == 2;
            var tx = Vm.TxPassbandEdgesHz;
            // With no TX passband edges (null), both edges become 0.
            target.TxPassbandLowHz = tx?.Low ?? 0;
            target.TxPassbandHighHz = tx?.High ?? 0;
            target.WaterfallSpeed = Vm.SpeedSel;
            target.LevelDb = (float)Radio.RadioService.LevelDb(Vm.LevelSel);
        }

        // Mock mode only, and only for a valid window where right is above left; e.g. left
        // 14,000,000 and right 14,100,000 give CenterHz 14,050,000 and SpanHz 100,000.
        if (Vm.IsMock && Vm.ScopeWinRight > Vm.ScopeWinLeft)
            foreach (var target in new[] { Scope, CwScope })
            {
                target.WinLeftHz = Vm.ScopeWinLeft;
                target.WinRightHz = Vm.ScopeWinRight;
                target.CenterHz = Vm.ScopeWinLeft + (Vm.ScopeWinRight - Vm.ScopeWinLeft) / 2;
                target.SpanHz = Vm.ScopeWinRight - Vm.ScopeWinLeft;
                // The simulator's pan-edge recentre is its own trigger: when
                // its history re-paints to the new window it must NOT also
                // replay the jump as a scroll.
                target.AcknowledgePan(Vm.ScopeWinLeft);
            }
        foreach (var target in new[] { Scope, CwScope })
        {
            target.DiagnosticMode = Vm.CurrentMode;
            // With no active VFO frequency the geometry is computed around 0 Hz.
            target.UpdateRxPassbandGeometry(
                Vm.ActiveVfoHz ?? 0L,
                Vm.FilterWidthHz,
                Vm.PassbandShiftHz,
                Vm.IsLowerSideband,
                Vm.PassbandCentered);
            target.CwZeroMarker = Vm.CwModeActive;
        }
    }

    // VFO A/B read-outs: a click makes that VFO the tune knob's target (same as
    // VFO TUNE A/B). Bound to BOTH the windowed (VfoA_*) and the widescreen
    // (CwVfoA_*) sets so the behaviour is identical in either layout.
    private void VfoA_Click(object sender, MouseButtonEventArgs e) => Vm.SetActiveVfo('a');
    private void VfoB_Click(object sender, MouseButtonEventArgs e) => Vm.SetActiveVfo('b');
    /// <summary>
    /// The widescreen handlers take RoutedEventArgs, so they hang off a different event from the
    /// windowed mouse-button handlers but call the same view-model method.
    /// </summary>
    private void CwVfoA_Click(object sender, RoutedEventArgs e)    => Vm.SetActiveVfo('a');
    private void CwVfoB_Click(object sender, RoutedEventArgs e)    => Vm.SetActiveVfo('b');

    // Hovering over a read-out and spinning the wheel tunes THAT VFO, regardless
    // of which is active — the destination the user is pointing at must be the
    // one that moves. Clockwise up, counter-clockwise down, one step per notch.
    private void VfoA_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (!Vm.IsConnected) return;
        // Only the sign of Delta is used, so each wheel event moves exactly one step however large
        // its delta. Marking it handled keeps an enclosing scroller from also scrolling.
        Vm.NudgeVfoA(e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }
    private void VfoB_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (!Vm.IsConnected) return;
        Vm.NudgeVfoB(e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    private void CwActiveVfo_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (!Vm.IsConnected) return;
        // The widescreen read-out has a single wheel target that follows whichever VFO is active.
        if (Vm.IsVfoBActive)
            Vm.NudgeVfoB(e.Delta > 0 ? 1 : -1);
        else
            Vm.NudgeVfoA(e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    /// <summary>
    /// The editable read-outs blink their cursor digit while keyboard-focused.
    /// Typed digits replace the read-out; Enter commits, Escape aborts and
    /// restores the binding.
    /// </summary>
    private void VfoFrequency_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox box) return;
        var radio = box.Text;
        // The text is bound to the display string; bind it manually while editing
        // so the per-CAT-frame poll (which also touches VfoADisplay) can't
        // reformat the field under the cursor.
        BindingOperations.ClearBinding(box, TextBox.TextProperty);
        box.Text = radio;
        // Editing starts with the cursor on the last digit; for "14.074.000" that is index 9.
        int initialIndex = LastDigitIndex(radio);
        _vfoEdits[box] = new VfoEditState(radio) { SelectedIndex = initialIndex };
        SelectVfoDigit(box, initialIndex);
    }

    private void VfoFrequency_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // A direct cast: this handler is only wired to TextBox read-outs.
        var box = (TextBox)sender;
        // Already restored by the Enter path.
        if (BindingOperations.GetBindingExpression(box, TextBox.TextProperty) != null) return;
        // A failed commit still rebinds, so leaving the field discards input the view model
        // rejected.
        if (!CommitVfoFrequency(box))
            RestoreVfoBinding(box);
    }

    private void VfoFrequency_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        if (e.Key == Key.Enter)
        {
            // Focus is cleared only on success; on failure the box keeps focus with its cursor
            // reselected so the entry can be corrected.
            if (CommitVfoFrequency(box)) Keyboard.ClearFocus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RestoreVfoBinding(box);
            Keyboard.ClearFocus();
            e.Handled = true;
        }
        else if (e.Key == Key.Back)
        {
            // Backspace trims the last typed character; once Input is empty, ShowVfoEdit shows the
            // original text again.
            if (_vfoEdits.TryGetValue(box, out var edit) && edit.Input.Length > 0)
                edit.Input = edit.Input[..^1];
            ShowVfoEdit(box);
            e.Handled = true;
        }
        else if (e.Key is Key.Space or Key.Delete)
            e.Handled = true;
    }

    private void VfoFrequency_TextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox box || !_vfoEdits.TryGetValue(box, out var edit)) return;
        foreach (var typed in e.Text)
        {
            // A comma is accepted as a decimal point, so typing "14,074" builds Input "14.074".
            // Anything but digits and the point is ignored.
            char c = typed == ',' ? '.' : typed;
            if (char.IsDigit(c) || c == '.')
            {
                if (c == '.' && edit.Input.Contains('.')) continue;
                // Input is capped at 12 characters and at one decimal point; extra characters are
                // dropped silently.
                if (edit.Input.Length >= 12) continue;
                edit.Input += c;
            }
        }
        ShowVfoEdit(box);
        // Handled stops the TextBox from inserting the text itself; ShowVfoEdit writes the box
        // text.
        e.Handled = true;
    }

    private void VfoFrequency_PointerDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox box || e.ChangedButton != MouseButton.Left) return;
        // A Tag of "b" selects VFO B; any other or missing Tag selects A.
        Vm.SetActiveVfo((box.Tag?.ToString() == "b") ? 'b' : 'a');
        box.Focus();
        // Focus comes first, and focusing may place the cursor on the last digit; the digit under
        // the pointer is selected afterwards so the click position wins.
        int index = box.GetCharacterIndexFromPoint(e.GetPosition(box), snapToText: true);
        SelectVfoDigit(box, index);
        e.Handled = true;
    }

    private void FollowRadioUntilTyping(TextBox box, Func<string> radioText)
    {
        // Calls from other threads are re-posted to the UI thread before any edit state or text is
        // touched.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(
                () => FollowRadioUntilTyping(box, radioText));
            return;
        }
        // The radio is followed only while nothing has been typed; once Input has characters the
        // typed value stays on screen.
        if (!_vfoEdits.TryGetValue(box, out var edit) || edit.Input.Length > 0) return;
        var radio = radioText();
        if (radio == edit.OriginalText) return;

        edit.OriginalText = radio;
        ShowVfoEdit(box);
    }

    private void ShowVfoEdit(TextBox box)
    {
        if (!_vfoEdits.TryGetValue(box, out var edit)) return;
        // With nothing typed the original text shows with the saved cursor; with typed input the
        // cursor moves to its last digit.
        box.Text = edit.Input.Length == 0 ? edit.OriginalText : edit.Input;
        SelectVfoDigit(box,
            edit.Input.Length == 0 ? edit.SelectedIndex : LastDigitIndex(box.Text));
    }

    private void SelectVfoDigit(TextBox box, int requestedIndex)
    {
        if (box.Text.Length == 0) return;
        // The index is clamped into the text; a non-digit is then moved forward to the next digit,
        // or backward if none follows. E.g. index 2 on "14.074.000" lands on index 3.
        int index = Math.Clamp(requestedIndex, 0, box.Text.Length - 1);
        if (!char.IsDigit(box.Text[index]))
        {
            int forward = index;
            while (forward < box.Text.Length && !char.IsDigit(box.Text[forward])) forward++;
            int backward = index;
            while (backward >= 0 && !char.IsDigit(box.Text[backward])) backward--;
            index = forward < box.Text.Length ? forward : Math.Max(0, backward);
        }

        if (_vfoEdits.TryGetValue(box, out var edit)) edit.SelectedIndex = index;
        // If the text has no digit at all the index ends at 0 with an empty selection.
        box.Select(index, char.IsDigit(box.Text[index]) ? 1 : 0);
        // Each selection restarts the blink in its on phase, so the cursor shows at once after a
        // move.
        _vfoBlinkBox = box;
        _vfoBlinkOn = true;
        ApplyVfoBlink();
        _vfoBlinkTimer.Start();
    }

    private void ApplyVfoBlink()
    {
        var box = _vfoBlinkBox;
        // Nothing changes unless the blinking box still has keyboard focus.
        if (box is null || !box.IsKeyboardFocused) return;
        box.SelectionTextBrush = _vfoBlinkOn
            ? (TryFindResource("Cyan") as Brush ?? box.Foreground)
            : box.Foreground;
    }

    private static int LastDigitIndex(string text)
    {
        for (int i = text.Length - 1; i >= 0; i--)
            if (char.IsDigit(text[i])) return i;
        // Returns 0 when the text has no digit, which SelectVfoDigit then handles.
        return 0;
    }

    private bool CommitVfoFrequency(TextBox box)
    {
        // Nothing typed counts as a successful commit that just rebinds the read-out.
        if (!_vfoEdits.TryGetValue(box, out var edit) || edit.Input.Length == 0)
        {
            RestoreVfoBinding(box);
            return true;
        }

        char vfo = (box.Tag?.ToString() == "b") ? 'b' : 'a';
        if (!Vm.SetVfoText(vfo, edit.Input))
        {
            // A rejected value keeps the edit open with the cursor back on its saved digit.
            SelectVfoDigit(box, edit.SelectedIndex);
            return false;
        }
        RestoreVfoBinding(box);
        return true;
    }

    // Rebind the read-out to its display property once editing ends.
    private void RestoreVfoBinding(TextBox box)
    {
        // The blink is stopped only if this box owns it, so ending one edit cannot stop another
        // box's cursor.
        if (_vfoBlinkBox == box)
        {
            _vfoBlinkTimer.Stop();
            _vfoBlinkBox = null;
            box.SelectionLength = 0;
        }
        _vfoEdits.Remove(box);
        var prop = box.Tag?.ToString() == "b" ? nameof(MainViewModel.VfoBDisplay)
                                             : nameof(MainViewModel.VfoADisplay);
        // OneWay binding, so the read-out only displays the view model's value and typed text
        // never writes back through the binding.
        box.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(prop) { Mode = System.Windows.Data.BindingMode.OneWay });
    }

    // Wheel over a VFO read-out steps by the digit under the mouse pointer (or
    // the edit cursor while editing). Wheel up increments, down decrements.
    private void VfoFrequency_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (!Vm.IsConnected || sender is not TextBox box) return;
        char vfo = (box.Tag?.ToString() == "b") ? 'b' : 'a';
        Vm.SetActiveVfo(vfo);
        // While editing with nothing typed the original text is used; otherwise whatever the box
        // shows.
        string text = _vfoEdits.TryGetValue(box, out var edit) && edit.Input.Length == 0
            ? edit.OriginalText : box.Text;
        // While editing, the edit cursor decides the digit; otherwise the character under the
        // pointer, clamped into the text.
        int idx = _vfoEdits.TryGetValue(box, out edit)
            ? edit.SelectedIndex
            : Math.Clamp(box.GetCharacterIndexFromPoint(e.GetPosition(box), snapToText: true),
                0, Math.Max(0, text.Length - 1));
        while (idx < text.Length - 1 && !char.IsDigit(text[idx])) idx++;
        // The step is 10 to the power of the digits to the right: on "14.074.000" with index 4
        // (the 7), four digits follow, so the step is 10,000.
        int digitsBelow = text.Skip(idx + 1).Count(char.IsDigit);
        long step = 1;
        for (int i = 0; i < digitsBelow; i++) step *= 10;

        // When editing, typed input is discarded and the box shows the newly formatted target with
        // the cursor kept on the same index.
        if (Vm.NudgeVfoDigit(vfo, step, e.Delta > 0 ? 1 : -1) is { } target
            && _vfoEdits.TryGetValue(box, out edit))
        {
            edit.OriginalText = MainViewModel.FormatVfoFrequency(target);
            edit.Input = "";
            box.Text = edit.OriginalText;
            SelectVfoDigit(box, idx);
        }
        e.Handled = true;
    }

    /// <summary>Propagation panel: when expanded it spans the settings and status
    /// rows, collapsing VFO/SCOPE SETTINGS and the bottom status line.</summary>
    private void ApplyPropagationExpanded()
    {
        bool expanded = PropagationPanel.IsExpanded;
        // A row span of 3 lets the expanded panel cover the two rows below its own.
        Grid.SetRowSpan(PropagationPanel, expanded ? 3 : 1);
        if (expanded)
        {
            ScopeSettingsPanel.Visibility = Visibility.Collapsed;
            StatusBar.Visibility = Visibility.Collapsed;
        }
        else
        {
            // ClearValue rather than setting Visible, so styles or bindings for these elements
            // take effect again.
            ScopeSettingsPanel.ClearValue(VisibilityProperty);
            StatusBar.ClearValue(VisibilityProperty);
        }
    }

    private void UpdateSettingsHeight()
    {
        // Defer one layout pass: collapsing PRO/PWR changes the expander's
        // measured height, and the scroller ceiling must match that measure.
        Dispatcher.BeginInvoke(
            () =>
            {
                if (SettingsScroller.Content is not FrameworkElement content) return;
                if (Vm.IsAudioWorkspace)
                {
                    FitAudioWorkspace();
                    return;
                }

                // Clearing local MaxHeight and Height undoes any fixed values from
                // FitAudioWorkspace before measuring.
                ScopeSettingsPanel.ClearValue(MaxHeightProperty);
                SettingsScroller.ClearValue(HeightProperty);
                double available = RootContent.ActualHeight > 0 ? RootContent.ActualHeight : ActualHeight;
                // The ceiling is 42% of the available height from 850 up, 30% below, never under
                // 92: 1000 gives 420, 700 gives 210, 250 gives 92.
                double ceiling = Math.Max(92, available * (available >= 850 ? .42 : .30));
                double chrome = ScopeSettingsPanel.BorderThickness.Top + ScopeSettingsPanel.BorderThickness.Bottom
                    + ScopeSettingsPanel.Padding.Top + ScopeSettingsPanel.Padding.Bottom;
                if (ScopeSettingsPanel.Child is Panel panel)
                    foreach (UIElement child in panel.Children)
                        if (!ReferenceEquals(child, SettingsScroller)) chrome += child.DesiredSize.Height;
                // A MaxHeight still set from another source caps the scroller at that height minus
                // the panel chrome, but never below 40.
                if (double.IsFinite(ScopeSettingsPanel.MaxHeight))
                    ceiling = Math.Max(40, Math.Min(ceiling, ScopeSettingsPanel.MaxHeight - chrome));

                // Measuring with infinite height yields the content's natural height at the
                // scroller's width, or the root width before the scroller has any width.
                content.Measure(new Size(SettingsScroller.ActualWidth > 0 ? SettingsScroller.ActualWidth : RootContent.ActualWidth,
                    double.PositiveInfinity));
                double natural = Math.Ceiling(content.DesiredSize.Height) + 2;
                SettingsScroller.MaxHeight = Math.Min(natural, ceiling);
                // The scrollbar is shown only when the content is taller than the ceiling.
                SettingsScroller.VerticalScrollBarVisibility = natural <= ceiling
                    ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Audio workspace only: one vertical budget for the radio plot, the selected
    /// tab, and its controls.
    /// </summary>
    private void FitAudioWorkspace()
    {
        var rows = RootContent.RowDefinitions;
        int mainRow = Grid.GetRow(MainLayout);
        int settingsRow = Grid.GetRow(ScopeSettingsPanel);
        // Nothing is fitted unless the grid has the rows the layout refers to.
        if (rows.Count <= Math.Max(mainRow, settingsRow)) return;
        // Uses the main and settings rows together, minus the panel's top margin and 6: rows of
        // 500 and 300 with margin 4 give 790, never below 240.
        double available = Math.Max(240,
            rows[mainRow].ActualHeight + rows[settingsRow].ActualHeight
            - ScopeSettingsPanel.Margin.Top - 6);
        double chrome = ScopeSettingsPanel.BorderThickness.Top + ScopeSettingsPanel.BorderThickness.Bottom
            + ScopeSettingsPanel.Padding.Top + ScopeSettingsPanel.Padding.Bottom;
        if (ScopeSettingsPanel.Child is Panel host)
            foreach (UIElement child in host.Children)
                if (!ReferenceEquals(child, SettingsScroller)) chrome += child.DesiredSize.Height;
        // The content gets what is left after the chrome, rounded down and at least 120; e.g. 790
        // minus 60 gives 730.
        double content = Math.Floor(Math.Max(
            120, available - chrome));
        ScopeSettingsPanel.MaxHeight = available;
        SettingsScroller.MaxHeight = content;
        // A fixed height with the scrollbar disabled makes the selected tab fill the budget
        // exactly.
        SettingsScroller.Height = content;
        SettingsScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
    }

    /// <summary>
    /// Scrolling to the end keeps the newest decoded CW text in view.
    /// </summary>
    private void CwDecodeText_TextChanged(object sender, TextChangedEventArgs e)
    {
        ((TextBox)sender).ScrollToEnd();
    }
}
