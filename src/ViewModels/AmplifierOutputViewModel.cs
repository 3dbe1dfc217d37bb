/*
 * Keeps one amplifier output in step with the radio. Settings come from the file when a path is
 * given, or from fixed defaults otherwise, and they decide whether an AmplifierOutput is opened.
 * Each RadioService state change reaches that output through OnState. A settings change is saved
 * first, then Apply discards the old output and builds a new one, so at most one output is held at
 * a time. Status tells the view what happened.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FT710Remote.Cat;
using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

/// <summary>
/// The Options tab's amplifier output: drives <see cref="AmplifierOutput"/> from the
/// <see cref="RadioService"/> state the radio already has.
/// </summary>
public sealed class AmplifierOutputViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly RadioService _radio;
    private readonly string? _settingsPath;
    private AmplifierOutputSettings _settings;
    private AmplifierOutput? _output;
    private string _status = "OFF";

    public AmplifierOutputViewModel(RadioService radio, string? settingsPath = null)
    {
        _radio = radio;
        _settingsPath = settingsPath;
        _settings = settingsPath == null
            ? new AmplifierOutputSettings(false, null, 9600, AmplifierProtocol.Kenwood, 148, true)
            : AmplifierOutputSettings.Load(settingsPath);
        // Subscribing before Apply means the first output also gets every later change; Dispose
        // removes this handler again.
        _radio.StateChanged += OnState;
        Apply();
    }

    public AmplifierOutputSettings Settings
    {
        get => _settings;
        set
        {
            if (_settings == value)
            {
                return;
            }
            _settings = value;
            // Without a path, new settings live only in memory and are lost when the app closes.
            if (_settingsPath != null)
            {
                _settings.Save(_settingsPath);
            }
            OnChanged();
            Apply();
        }
    }

    /// <summary>
    /// OFF while disabled; otherwise the COM port and what is being sent (or why not).
    /// </summary>
    public string Status
    {
        get => _status;
        private set
        {
            if (_status == value)
            {
                return;
            }
            _status = value;
            OnChanged();
        }
    }

    private void Apply()
    {
        // The old output is disposed before any check, so disabling or clearing the port also
        // stops sending.
        _output?.Dispose();
        _output = null;
        if (!_settings.Enabled)
        {
            Status = "OFF";
            return;
        }
        if (string.IsNullOrWhiteSpace(_settings.Port))
        {
            Status = "CHOOSE THE AMPLIFIER'S COM PORT";
            return;
        }
        // If the port fails to open, _output stays null and OnState forwards nothing until the
        // settings change again.
        try
        {
            _output = new AmplifierOutput(_settings);
        }
        catch (Exception ex)
        {
            Status = $"{_settings.Port} COULD NOT BE OPENED: {ex.Message}";
            return;
        }
        Status = $"SENDING ON {_settings.Port} ({_settings.Protocol}, {_settings.Baud} BAUD)";
        // Don't wait for the next state change.
        _output.Observe(_radio.State);
    }

    private void OnState(RadioState state) => _output?.Observe(state);

    public void Dispose()
    {
        _radio.StateChanged -= OnState;
        _output?.Dispose();
        _output = null;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
