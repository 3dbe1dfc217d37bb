/*
 * Attached property that makes a WPF button repeat its command while the left mouse button holds
 * it down. Turning it on makes the button click on press and starts a per-button DispatcherTimer
 * on each press. The timer waits 400 ms, then ticks every 250 ms, re-running the command while the
 * button keeps mouse capture, stays enabled and is pressed. Releasing, losing capture, disabling
 * the button or turning the property off stops and clears the timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace FT710Remote.Input;

/// <summary>
/// Repeats a button's command after an initial delay while the left button is
/// held, and stops as soon as the button stops being pressed or enabled.
/// </summary>
public static class HoldRepeat
{
    internal static readonly TimeSpan FirstDelay = TimeSpan.FromMilliseconds(400);
    internal static readonly TimeSpan RepeatInterval = TimeSpan.FromMilliseconds(250);

    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(HoldRepeat),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// Private attached slot holding each button's current timer, so the static handlers can find
    /// and stop it without a shared field.
    /// </summary>
    private static readonly DependencyProperty TimerProperty =
        DependencyProperty.RegisterAttached(
            "Timer", typeof(DispatcherTimer), typeof(HoldRepeat));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject d, bool value) =>
        d.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Button button)
            return;
        if ((bool)e.NewValue)
        {
            // Press mode lets the normal click run the command immediately on mouse down; the
            // timer supplies only the repeats.
            button.ClickMode = ClickMode.Press;
            button.PreviewMouseLeftButtonDown += Pressed;
            button.LostMouseCapture += Released;
            button.PreviewMouseLeftButtonUp += Released;
            button.IsEnabledChanged += EnabledChanged;
        }
        else
        {
            // ClearValue restores whatever ClickMode the style or default provides, rather than
            // forcing one.
            button.ClearValue(ButtonBase.ClickModeProperty);
            button.PreviewMouseLeftButtonDown -= Pressed;
            button.LostMouseCapture -= Released;
            button.PreviewMouseLeftButtonUp -= Released;
            button.IsEnabledChanged -= EnabledChanged;
            Stop(button);
        }
    }

    private static void Pressed(object sender, MouseButtonEventArgs e)
    {
        var button = (Button)sender;
        // Any timer left from an earlier press is stopped first, so at most one runs per button.
        Stop(button);
        var timer = new DispatcherTimer(
            DispatcherPriority.Input, button.Dispatcher) { Interval = FirstDelay };
        timer.Tick += (_, _) =>
        {
            // The first tick switches to the repeat interval, so repeats land about 400 ms, 650
            // ms, 900 ms and so on after the press.
            timer.Interval = RepeatInterval;
            // Losing capture or enablement ends the repeat. If the pointer is dragged off while
            // still captured, IsPressed goes false and ticks are skipped without stopping,
            // resuming if the pointer returns.
            if (!button.IsMouseCaptured || !button.IsEnabled)
            {
                Stop(button);
            }
            else if (button.IsPressed)
            {
                Execute(button);
            }
        };
        button.SetValue(TimerProperty, timer);
        timer.Start();
    }

    private static void Released(object sender, EventArgs e) => Stop((Button)sender);

    private static void EnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!(bool)e.NewValue)
            Stop((Button)sender);
    }

    private static void Stop(Button button)
    {
        if (button.GetValue(TimerProperty) is DispatcherTimer timer)
            timer.Stop();
        button.ClearValue(TimerProperty);
    }

    private static void Execute(Button button)
    {
        var command = button.Command;
        var parameter = button.CommandParameter;
        // A routed command needs a target to route from, which is the button's CommandTarget or
        // else the button. CanExecute is checked before every repeat, so a command that becomes
        // unavailable stops acting.
        if (command is RoutedCommand routed)
        {
            var target = button.CommandTarget ?? (IInputElement)button;
            if (routed.CanExecute(parameter, target))
                routed.Execute(parameter, target);
        }
        else if (command != null && command.CanExecute(parameter))
        {
            command.Execute(parameter);
        }
    }
}
