using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using FT710Remote.Infrastructure;
using FT710Remote.Scope;
using FT710Remote.ViewModels;

namespace FT710Remote
{
    public partial class MainWindow
    {
        // UI state moved to the ViewModel.
        private MainViewModel Vm => (MainViewModel)DataContext;

        public bool ScuTheme
        {
            get => (bool)GetValue(ScuThemeProperty);
            set => SetValue(ScuThemeProperty, value);
        }

        public bool TsLayout
        {
            get => (bool)GetValue(TsLayoutProperty);
            set => SetValue(TsLayoutProperty, value);
        }

        public bool Dx101Layout
        {
            get => (bool)GetValue(Dx101LayoutProperty);
            set => SetValue(Dx101LayoutProperty, value);
        }

        public bool TsVfoLayout
        {
            get => (bool)GetValue(TsVfoLayoutProperty);
            set => SetValue(TsVfoLayoutProperty, value);
        }

        /// <summary>Anchor = the clicked Card button; offset just below the top edge
        /// (not exactly 3 - same value doesn't trigger re-offset, placement is lost).</summary>
        private void AnchorFlexCard()
        {
            string? tab = Vm.FlexLeftPanel;
            if (tab is null) return;
            ToggleButton? active = Dx101Layout
                ? Dx101CardButtons.Children.OfType<ToggleButton>()
                    .Append(Dx101CwButton)
                    .FirstOrDefault(b => b.Tag as string == tab)
                : FlexCardButtons.Children.OfType<ToggleButton>()
                    .Concat(FlexCwButtons.Children.OfType<ToggleButton>())
                    .FirstOrDefault(b => b.Tag as string == tab);
            FlexCardPopup.PlacementTarget = active ?? (UIElement)FlexCardButtons;
            // The 0.01 step forces a real offset change; setting 3 when the offset is already 3
            // would not re-place the popup on the new target.
            FlexCardPopup.VerticalOffset = 3.01;  // If it doesn't reoffset at the same value.
            FlexCardPopup.VerticalOffset = 3;
        }

        /// <summary>Clicking the active button closes the Card (the others switch on click).</summary>
        private void FlexCardButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is false only when the already active button was clicked and toggled
            // itself off.
            if (sender is ToggleButton b && b.IsChecked == false) Vm.FlexLeftPanel = null;
        }

        /// <summary>A button click inside the Card closes it (not in the RIT panel, not for RepeatButtons).</summary>
        private void FlexCardHost_ButtonClick(object sender, RoutedEventArgs e)
        {
            // RepeatButton or a non-element source - do nothing.
            if (e.OriginalSource is RepeatButton || e.OriginalSource is not DependencyObject src)
                return;
            // Clicks in the RIT panel keep the Card open.
            if (IsInside(src, FlexRitPanel)) return;
            // Close after the click handler (radio/repeat) processes.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                () => Vm.FlexLeftPanel = null);
        }

        private void FlexCard_OutsideClick(object sender, MouseButtonEventArgs e)
        {
            if (Vm.FlexLeftPanel is null
                || e.OriginalSource is not DependencyObject src) return;
            // Clicks on the Card or on any of its toggle buttons are left to those buttons, so a
            // switch is not undone by a close.
            if (IsInside(src, FlexCardHost) || IsInside(src, FlexCardButtons)
                || IsInside(src, FlexCwButtons) || IsInside(src, Dx101CardButtons)
                || IsInside(src, Dx101CwRow) || IsInside(src, Dx101CwButton)) return;
            Vm.FlexLeftPanel = null;
        }

        private static bool IsInside(DependencyObject source, DependencyObject container)
        {
            // Visual parents are followed where present; content elements such as Run have no
            // visual parent and go through the logical tree.
            for (DependencyObject? d = source; d is not null;
                 d = d is Visual or System.Windows.Media.Media3D.Visual3D
                     ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                if (d == container) return true;
            return false;
        }

        /// <summary>Toggling a CW option unchecks the options toggle and switches to the CW tab.</summary>
        private void FlexCwBox_Toggled(object sender, RoutedEventArgs e)
        {
            // Only reacts while the options toggle is open, so setting options from elsewhere does
            // not switch tabs.
            if (FlexCwOptsToggle.IsChecked != true) return;
            FlexCwOptsToggle.IsChecked = false;
            Vm.TabPanelCollapsed = false;
            Vm.ActiveTab = "cw";
        }
        private static void SetPopupOffset(Popup popup, double x, double y)
        {
            // Nudge first so a same-value offset still re-positions the popup.
            popup.HorizontalOffset = x + 0.01;
            // Example: for x = 50 the offset goes 50.01 then 50, so the popup is placed even if it
            // was already at 50.
            popup.HorizontalOffset = x;
            popup.VerticalOffset = y;
        }

        /// <summary>Thumb.Tag = "piece:corner"; corner "move" drags.</summary>
        private static (string Piece, string Corner) ThumbTag(object sender)
        {
            // Tags without exactly one colon give empty parts, and PopupOf then returns null, so
            // the drag is ignored.
            string[]? tag = (sender as Thumb)?.Tag as string is { } s ? s.Split(':') : null;
            return tag?.Length == 2 ? (tag[0], tag[1]) : ("", "");
        }

        private Popup? PopupOf(string piece) => piece switch
        {
            "flag" => FlexFlagPopup,
            _ => null
        };

        private void FlexThumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            string piece = ThumbTag(sender).Piece;
            Popup? popup = PopupOf(piece);
            if (popup is null) return;
            _flexDragging = true;
            _dragX = popup.HorizontalOffset;
            _dragY = popup.VerticalOffset;
            Border box = BoxOf(piece);
            _dragW = piece == "flag" ? FlexFlagBaseWidth * FlexFlagScale.ScaleX : box.ActualWidth;
            // Flag height is 0 here because its size comes from the scale, not from box height.
            _dragH = piece == "flag" ? 0 : box.ActualHeight;  // Flag - height stays derived from scale.
            // A docked flag starts the drag as snapped, so the dock edge does not flicker off
            // before the first delta.
            _flexFlagSnap = piece == "flag" && _place.FlagDocked; // Keep the dock edge hidden until a new snap.
        }

        private void FlexThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            (string piece, string corner) = ThumbTag(sender);
            // Deltas are ignored unless a drag started on a known piece.
            if (!_flexDragging || PopupOf(piece) is not { } popup) return;
            // The thumb sits inside the scaled flag: its changes are in scaled local
            // coordinates, so multiply by the scale to get DIP.
            if (piece == "flag")
            {
                double scale = FlexFlagScale.ScaleX;
                // Example: a 10 px thumb change at scale 1.5 moves the popup 15 DIP.
                double dxDip = e.HorizontalChange * scale;
                double dyDip = e.VerticalChange * scale;
                if (corner == "move") { _dragX += dxDip; _dragY += dyDip; }
                else
                {
                    bool left = corner is "tl" or "bl";
                    // Width is kept between 168 and 462 DIP (168 * 1.1 * 2.5); with the left
                    // corner the popup is shifted by the width change so the right edge stays put.
                    double w = Math.Clamp(_dragW + (left ? -dxDip : dxDip), 168, 168 * 1.1 * 2.5);
                    if (left) _dragX += _dragW - w;
                    _dragW = w;
                    // Both flags scale by the width ratio.
                    FlexTxFlagScale.ScaleX = FlexTxFlagScale.ScaleY =
                        FlexFlagScale.ScaleX = FlexFlagScale.ScaleY = w / FlexFlagBaseWidth;
                }
                // Near the passband dock position the flag snaps magnetically and
                // the dock edge appears; drop keeps that state.
                double dockX = FlexFlagDockX(_dragW, out bool rightOfPassband);
                // Snap only inside FlexMagnetPx of the dock X; NaN means the passband is
                // unmeasured, and then the flag moves freely.
                _flexFlagSnap = !double.IsNaN(dockX) && Math.Abs(_dragX - dockX) < FlexMagnetPx;
                ShowFlexDockEdge(_flexFlagSnap, rightOfPassband);
                // While snapped the popup sits at the dock X, but _dragX keeps the raw pointer
                // position so the flag unsnaps once the pointer moves far enough.
                SetPopupOffset(popup, _flexFlagSnap ? dockX : _dragX, _dragY);
                return;
            }
            Border box = BoxOf(piece);
            double dx = e.HorizontalChange, dy = e.VerticalChange;
            if (corner == "move") { _dragX += dx; _dragY += dy; }
            else
            {
                if (corner is "tl" or "bl")
                {
                    double w = Clamp(_dragW - dx, 220, 1600);
                    // Shrinking from 300 to 250 moves the popup 50 right, so the right edge stays
                    // where it was.
                    _dragX += _dragW - w;           // Left edge fixed, shift Popup by width change.
                    _dragW = w;
                }
                else _dragW = Clamp(_dragW + dx, 220, 1600);
                if (corner is "tl" or "tr")
                {
                    double h = Clamp(_dragH - dy, 80, 900);
                    _dragY += _dragH - h;           // Top edge fixed, shift Popup by height change.
                    _dragH = h;
                }
                else _dragH = Clamp(_dragH + dy, 80, 900);
                box.Width = _dragW;
                box.Height = _dragH;
            }
            SetPopupOffset(popup, _dragX, _dragY);
        }

        private static double Clamp(double v, double min, double max) => Math.Clamp(v, min, max);

        private Border BoxOf(string piece) => FlexFlag;

        private void FlexThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            string piece = ThumbTag(sender).Piece;
            // A completed event without a started drag on a known piece changes nothing.
            if (!_flexDragging) return;
            _flexDragging = false;

            _place = piece switch
            {
                "flag" => _place with
                {
                    FlagDocked = _flexFlagSnap,
                    FlagX = _flexFlagSnap ? null : _dragX,
                    FlagY = _dragY,
                    FlagScale = FlexFlagScale.ScaleX,
                },
                _ => _place
            };
            LayoutStyleSetting.Placement = _place;   // Store, then read back the stored snapshot.
            // Reading back makes _place match whatever the setting actually kept.
            _place = LayoutStyleSetting.Placement;
            // force re-applies the offset even when the stored position equals the last one shown.
            PlaceFlexFlag(true);
        }

        #region VFO Flag 


        /// <summary>Popup window handle - Child is under PresentationSource.FromVisual.</summary>
        private static IntPtr PopupHandle(Popup popup)
            => popup.Child is { } child
               && PresentationSource.FromVisual(child) is System.Windows.Interop.HwndSource src
                ? src.Handle : IntPtr.Zero;

        /// <summary>Z order: NOTOPMOST then TOP to sit right under MainWindow.</summary>
        private static void KeepPopupWithWindow(Popup popup)
        {
            IntPtr h = PopupHandle(popup);
            if (h == IntPtr.Zero) return;
            // SWP_NOACTIVATE|NOMOVE|NOSIZE (+NOOWNERZORDER): Z position only, position/size unchanged.
            SetWindowPos(h, HwndNoTopmost, 0, 0, 0, 0, 0x0010 | 0x0002 | 0x0001);
            // The second call adds SWP_NOOWNERZORDER so owned windows keep their place; the first
            // NOTOPMOST call drops any topmost state before the popup is put at the top of the
            // non-topmost band.
            SetWindowPos(h, HwndTop, 0, 0, 0, 0, 0x0010 | 0x0002 | 0x0001 | 0x0200);
        }
        /// <summary>Called when MainWindow gets Z order - open Popup just below it.</summary>
        private void RaiseFlexPopups()
        {
            // Only open popups have a window handle to reorder.
            foreach (Popup popup in new[] { FlexFlagPopup, FlexTxFlagPopup })
                if (popup.IsOpen) KeepPopupWithWindow(popup);
        }

        /// <summary>Rebinds the flag frequency boxes to the VFOs they show.</summary>
        private void SyncFlexFlagVfo()
        {
            if (!Dispatcher.CheckAccess())
            {
                // Flag controls may only be touched on the UI thread, so calls from other threads
                // are re-queued there.
                Dispatcher.BeginInvoke(new Action(SyncFlexFlagVfo));
                return;
            }
            string rxVfo = Vm.IsVfoBActive ? "b" : "a";  // RX VFO follows the active one (flag A/RIT).
            string txVfo = rxVfo == "b" ? "a" : "b";     // The other one is split TX (flag B).
            // A focused box is not rebound so an edit in progress is not replaced; it is picked up
            // on a later sync.
            if (FlexFlagFrequency.Tag as string != rxVfo && !FlexFlagFrequency.IsKeyboardFocused)
            {
                FlexFlagFrequency.Tag = rxVfo;
                RestoreVfoBinding(FlexFlagFrequency);
            }
            // TX flag follows the other VFO - don't recreate while TxFrequency edited (focused).
            if (FlexTxFlagFrequency.Tag as string != txVfo && !FlexTxFlagFrequency.IsKeyboardFocused)
            {
                FlexTxFlagFrequency.Tag = txVfo;
                RestoreVfoBinding(FlexTxFlagFrequency);
            }
        }

        /// <summary>
        /// The flag is shown only in the Flex layout, not in the DX101 layout, and only while the
        /// main layout is visible and the window is not minimized.
        /// </summary>
        private bool FlexFlagWanted => Vm.IsFlexLayout && !Dx101Layout && MainLayout.IsVisible
                                       && WindowState != WindowState.Minimized;

        /// <summary>Passband positions are only known after Measure/Arrange.</summary>
        private void UpdateFlexFlagAfterLayout()
        {
            // Loaded priority runs after layout, so the passband pixels read by UpdateFlexFlag are
            // current.
            Dispatcher.BeginInvoke(new Action(UpdateFlexFlag),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>StationCard is always open (passband = RX baseline) - centered on passband.</summary>
        private void UpdateFlexFlag()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateFlexFlag));
                return;
            }
            bool show = FlexFlagWanted;
            if (show && _flexFlagReopen)
            {
                // Reopen requested - close first so the popups remount.
                FlexFlagPopup.IsOpen = FlexTxFlagPopup.IsOpen = false;
                _flexFlagReopen = false;
            }
            if (show && !FlexFlagPopup.IsOpen)
            {
                FlexFlag.InvalidateMeasure();     // Re-measure before opening.
                // Setting the offset before IsOpen avoids a first frame at the old position.
                PlaceFlexFlag(force: true);       // Offset before open - position again on open.
                FlexFlagPopup.IsOpen = true;
                // The timer runs only while the flag popup is open.
                _flexFlagTimer.Start();
            }
            else if (!show && FlexFlagPopup.IsOpen)
            {
                _flexFlagTimer.Stop();
                FlexFlagPopup.IsOpen = false;
            }
            else if (show) PlaceFlexFlag(true);   // Already open - re-position.
            UpdateFlexTxFlag();
        }

        /// <summary>Shows the TX flag while split is on and the split TX frequency is known.</summary>
        private void UpdateFlexTxFlag()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateFlexTxFlag));
                return;
            }
            // A split TX frequency of 0 or less counts as unknown, and the TX flag stays hidden.
            bool show = FlexFlagWanted && Vm.SplitOn && Scope.SplitTxHz > 0;
            if (show) PlaceFlexTxFlag();
            if (FlexTxFlagPopup.IsOpen != show) FlexTxFlagPopup.IsOpen = show;
        }

        /// <summary>TX flag right of the split passband, flipped to the left if it doesn't fit.</summary>
        private void PlaceFlexTxFlag()
        {
            if (_flexDragging
                || !Scope.TryGetSplitPassbandPixels(out double lo, out double hi)) return;
            double scale = FlexTxFlagScale.ScaleX;
            double w = FlexTxFlag.Width * scale;
            // 40 DIP stands in for the height before the flag has been measured.
            double h = (FlexTxFlag.ActualHeight > 0 ? FlexTxFlag.ActualHeight : 40) * scale;
            double areaW = Scope.ActualWidth;
            double x = hi + 8;
            // Example: with hi 700, w 200 and a 800 wide scope, 708 + 200 overflows, so x = lo -
            // 208.
            if (x + w > areaW) x = lo - 8 - w;   // Flip to the left of the split passband.
            // Max(0, ...) keeps the range valid when the flag is wider than the scope; it is then
            // pinned to 0.
            x = Math.Clamp(x, 0, Math.Max(0, areaW - w));
            // If it would overlap the RX flag, move it below the RX flag.
            double y = double.IsNaN(_flexFlagY) ? _place.FlagY : _flexFlagY;
            double rxW = FlexFlagBaseWidth * FlexFlagScale.ScaleX;
            double rxH = FlexFlag.ActualHeight * FlexFlagScale.ScaleY;
            // Overlap is a rectangle intersection test on both axes; if they overlap, the TX flag
            // is put 4 DIP below the RX flag.
            if (FlexFlagPopup.IsOpen && x < _flexFlagX + rxW && _flexFlagX < x + w
                && y < _flexFlagY + rxH && _flexFlagY < y + h)
                y = _flexFlagY + rxH + 4;
            // Moves under half a DIP are skipped to avoid needless re-placement.
            if (Math.Abs(FlexTxFlagPopup.HorizontalOffset - x) < 0.5
                && Math.Abs(FlexTxFlagPopup.VerticalOffset - y) < 0.5) return;
            SetPopupOffset(FlexTxFlagPopup, x, y);
        }
        /// <summary>Left click selects the digit under the pointer.</summary>
        private void FlexTxFrequency_PointerDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox box || e.ChangedButton != MouseButton.Left) return;
            box.Focus();
            SelectVfoDigit(box, box.GetCharacterIndexFromPoint(e.GetPosition(box), snapToText: true));
            e.Handled = true;
        }

        private void FlexTxFrequency_Wheel(object sender, MouseWheelEventArgs e)
        {
            if (!Vm.IsConnected || sender is not System.Windows.Controls.TextBox box) return;
            char vfo = box.Tag?.ToString() == "a" ? 'a' : 'b';
            string text = box.Text;
            // The index is clamped into the text; an empty string gives index 0, and the digit
            // loop then does nothing.
            int i = Math.Clamp(box.GetCharacterIndexFromPoint(e.GetPosition(box),
                                                              snapToText: true), 0, Math.Max(0, text.Length - 1));
            while (i < text.Length - 1 && !char.IsDigit(text[i])) i++;   // Skip separators to the next digit.
            long step = 1;
            // Step is 10 to the power of the digits right of the pointer; in 14.074.000, pointing
            // at the 7 gives 10 000.
            foreach (char c in text.Skip(i + 1)) if (char.IsDigit(c)) step *= 10;
            // The wheel direction only sets the sign; each notch event moves one step.
            Vm.NudgeVfoDigit(vfo, step, e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        }

        #endregion
        private void PlaceFlexFlag(bool force)
        {
            if (!Vm.IsFlexLayout || _flexDragging) return;
            double x;
            bool rightOfPassband = true;
            if (_place.FlagDocked)
            {
                x = FlexFlagDockX(FlexFlagBaseWidth * FlexFlagScale.ScaleX, out rightOfPassband);
                // Returning leaves _flexFlagX unchanged, so the next call still counts as moved.
                if (double.IsNaN(x)) return;    // Passband not yet measured - first scope draw retriggers.
            }
            else x = _place.FlagX ?? 8;
            ShowFlexDockEdge(_place.FlagDocked, rightOfPassband);
            double y = _place.FlagY;
            // NaN marks a flag not yet placed, which always counts as moved.
            bool moved = double.IsNaN(_flexFlagX) || Math.Abs(x - _flexFlagX) > 0.5
                         || Math.Abs(y - _flexFlagY) > 0.5;
            if (!moved && !force) return;
            _flexFlagX = x;
            _flexFlagY = y;
            // Same-value re-offset does not move.
            if (!moved) FlexFlagPopup.HorizontalOffset = x + 0.01;
            FlexFlagPopup.HorizontalOffset = x;
            FlexFlagPopup.VerticalOffset = y;
        }
        /// <summary>Flag left edge docked 8 DIP right of the passband, flipped to the left
        /// if it doesn't fit (rightOfPassband false); NaN if the passband is not measured yet.</summary>
        private double FlexFlagDockX(double flagW)
            => FlexFlagDockX(flagW, out _);

        private double FlexFlagDockX(double flagW, out bool rightOfPassband)
        {
            rightOfPassband = true;
            if (!Scope.TryGetPassbandPixels(out double lo, out double hi, out _))
                return double.NaN;
            double areaW = Scope.ActualWidth;
            double x = hi + 8;
            if (x + flagW > areaW)              // Flip to the left of the passband 
            {
                x = lo - 8 - flagW;
                rightOfPassband = false;
            }
            // The result is kept inside the scope; for a flag wider than the scope it is 0.
            return Math.Clamp(x, 0, Math.Max(0, areaW - flagW));
        }

        /// <summary>Shows the dock edge on the passband side of the docked flag.</summary>
        private void ShowFlexDockEdge(bool docked, bool rightOfPassband)
        {
            FlexFlagDockEdge.Visibility = docked ? Visibility.Visible : Visibility.Collapsed;
            // The edge line is drawn on the flag side that faces the passband.
            FlexFlagDockEdge.BorderThickness = rightOfPassband
                ? new Thickness(1, 0, 0, 0)
                : new Thickness(0, 0, 1, 0);
        }

        /// <summary>Choosing a mode closes the mode popup.</summary>
        private void FlexModeChoice_Click(object sender, RoutedEventArgs e)
            => FlexModePopup.IsOpen = false;
        #region Log map view Rain mask

        private void ApplyLogMapView()
        {
            bool matrix = Themes.ThemeManager.IsMatrix;
            // The rain panels are shown only with the Matrix theme.
            Visibility vis = matrix ? Visibility.Visible : Visibility.Collapsed;
            RainSpeedPanel.Visibility = RainIntensityPanel.Visibility = vis;
        }

        private void OpenLogGlobe_Click(object sender, RoutedEventArgs e) => Vm.LogGlobeOpen = true;

        #endregion
    }
}
