using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using FT710Remote.Cat;
using FT710Remote.Cw;
using FT710Remote.Radio;

namespace FT710Remote.ViewModels;

/// <summary>
/// Keyboard CW: text keyed from the PC on the radio's Standard port (DTR), element by element
/// through <see cref="MorseTransmitter"/>, with the local sidetone and, when chosen, RTS PTT.
/// </summary>
public sealed class CwKeyboardViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>Time for the radio to switch to transmit after RTS PTT, before the first element.</summary>
    private const int PttLeadMs = 30;

    private readonly RadioService _radio;
    private readonly string? _sidetonePath;
    private readonly string? _textPath;
    private readonly CwKeyingPortPreferences? _keying;
    private readonly CwSidetonePlayer _sidetone;
    private CwSidetoneSettings _sidetoneSettings;
    private CancellationTokenSource? _sending;
    private string _text;
    private string _status = "";
    private int _wpm = 20;
    private bool _canSend;

    public CwKeyboardViewModel(RadioService radio, Func<string?> speakerId, string? sidetonePath, string? textPath,
        CwKeyingPortPreferences? keyingPreferences)
    {
        _radio = radio;
        _sidetonePath = sidetonePath;
        _textPath = textPath;
        _keying = keyingPreferences;
        _sidetone = new CwSidetonePlayer(speakerId);
        _sidetoneSettings = CwSidetoneSettings.Load(sidetonePath);
        _text = CwKeyboardTextSettings.Load(textPath).Text;
    }

    public string Text
    {
        get => _text;
        set { if (_text == value) return; _text = value; new CwKeyboardTextSettings(value).Save(_textPath); Changed(); }
    }

    /// <summary>Speed of the next send, 4-60 WPM; a send in progress keeps its own.</summary>
    public int Wpm { get => _wpm; set { value = Math.Clamp(value, 4, 60); if (_wpm == value) return; _wpm = value; Changed(); } }

    public int SidetonePitchHz { get; set; } = 600;

    public bool SidetoneEnabled
    {
        get => _sidetoneSettings.Enabled;
        set { if (SidetoneEnabled == value) return; _sidetoneSettings = _sidetoneSettings with { Enabled = value }; _sidetoneSettings.Save(_sidetonePath); Changed(); }
    }

    public float SidetoneVolume
    {
        get => _sidetoneSettings.Volume;
        set { _sidetoneSettings = _sidetoneSettings with { Volume = Math.Clamp(value, 0f, 1f) }; _sidetoneSettings.Save(_sidetonePath); Changed(); }
    }

    public bool IsSending => _sending is not null;

    /// <summary>A remote station's radio: while set, text is handed to the station to key.</summary>
    public IRemoteCwTextSender? Remote { get; set; }

    public bool CanSend { get => _canSend; private set { if (_canSend == value) return; _canSend = value; Changed(); } }

    public string Status { get => _status; private set { if (_status == value) return; _status = value; Changed(); } }

    /// <summary>Rereads whether the radio can be keyed now; a send in progress is left alone.</summary>
    public void ObserveRadioState()
    {
        if (IsSending) return;
        var refusal = Refusal();
        CanSend = refusal is null;
        Status = refusal ?? "READY";
    }

    private string? Refusal()
    {
        if (Remote is { } remote) return RemoteRefusal(remote);
        var state = _radio.State;
        if (!state.Connected) return "DISCONNECTED";
        if (state.Mode is not ("CW" or "CW-L" or "CW-R")) return "RADIO NOT IN CW";
        if (!_radio.SupportsComputerCwKeying) return _radio.ComputerCwKeyingStatus;
        if (state.Powered == false) return "RADIO OFF";
        if (state.Ptt) return "TRANSMITTING";
        if (state.Tuner == 3) return "TUNING";
        if (_radio.CwMemoryPlaybackActive) return "RADIO CW MEMORY PLAYING";
        if (_keying?.UseRtsForCwPtt == true && !_radio.SupportsComputerCwPtt) return "RTS PTT NEEDS THE STANDARD PORT";
        return null;
    }

    private static string? RemoteRefusal(IRemoteCwTextSender remote)
    {
        var state = remote.State;
        if (!state.Connected) return "DISCONNECTED";
        if (state.Mode is not ("CW" or "CW-L" or "CW-R")) return "RADIO NOT IN CW";
        if (!remote.SupportsCwText) return "THE STATION CAN'T KEY CW TEXT";
        if (state.Powered == false) return "RADIO OFF";
        if (state.Ptt) return "TRANSMITTING";
        if (state.Tuner == 3) return "TUNING";
        if (remote.CwTextActive) return "THE STATION IS SENDING CW";
        return null;
    }

    /// <summary>
    /// Keys the text at the current speed. True when all of it went out; false when it could not
    /// start, was stopped or the keying port failed (Status says which).
    /// </summary>
    public async Task<bool> SendTextAsync(string text)
    {
        ObserveRadioState();
        if (IsSending || !CanSend) return false;
        var cancel = new CancellationTokenSource();
        _sending = cancel;
        Changed(nameof(IsSending));
        Status = "SENDING";
        var (wpm, tone, pitch, volume) = (_wpm, SidetoneEnabled, SidetonePitchHz, SidetoneVolume);
        var ptt = _keying?.UseRtsForCwPtt == true;
        // Each element ends on a schedule kept from the moment the first element is keyed (the PTT
        // lead is timed on its own), so start-up doesn't shorten it and waits that wake late don't
        // add up; the waits block the sending thread, so a busy thread pool can't stretch them.
        var clock = new Stopwatch();
        var due = TimeSpan.Zero;
        Task Wait(TimeSpan length, CancellationToken token)
        {
            if (!clock.IsRunning) clock.Start();
            due += length;
            var wait = due - clock.Elapsed;
            if (wait > TimeSpan.Zero && token.WaitHandle.WaitOne(wait)) token.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
        var transmitter = new MorseTransmitter(_radio.SetComputerCwKey, _sidetone, Wait);
        try
        {
            if (Remote is { } remote)
            {
                // The station keys it; its length at this speed bounds the wait for the end.
                var length = MorseCode.Encode(text, out _).Sum(element => element.Units) * MorseCode.UnitMilliseconds(wpm);
                var sent = await remote.SendCwTextAsync(text, wpm, TimeSpan.FromMilliseconds(length), cancel.Token);
                Status = sent ? "SENT" : "NOT SENT BY THE STATION";
                return sent;
            }
            // A thread of its own, off the caller's, so element timing waits on nothing else.
            await Task.Factory.StartNew(() =>
            {
                if (ptt)
                {
                    _radio.SetComputerCwPtt(true);
                    Wait(TimeSpan.FromMilliseconds(PttLeadMs), cancel.Token);
                    (due, clock) = (TimeSpan.Zero, new Stopwatch());
                }
                transmitter.SendAsync(text, wpm, tone, pitch, volume, cancel.Token).GetAwaiter().GetResult();
            }, cancel.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            Status = "SENT";
            return true;
        }
        catch (OperationCanceledException)
        {
            // Stop has set the reason.
            return false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Status = ex.Message;
            return false;
        }
        finally
        {
            // Key and PTT up, whatever ended the send.
            _radio.ReleaseComputerCwKey();
            _sending = null;
            Changed(nameof(IsSending));
        }
    }

    /// <summary>Stops a send in progress; the key goes up at once.</summary>
    public void Stop(string reason = "STOPPED")
    {
        if (_sending is not { } sending) return;
        Status = reason;
        sending.Cancel();
        Remote?.StopCwText();
    }

    public void Dispose()
    {
        Stop("CLOSED");
        _sidetone.Dispose();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
