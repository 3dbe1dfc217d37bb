/*
 * Two contracts for remote CW: one sends single key events tagged with burst, sequence and timing,
 * the other sends text asynchronously with cancellation.
 */
using System;
using System.Windows;
using FT710Remote.Radio;

namespace FT710Remote.ViewModels
{
    public interface IRemoteCwKeySender
    {
        FT710Remote.Radio.RadioState State { get; }
        bool SupportsCwText { get; }
        /// <summary>
        /// Each key event carries down or up, a keepalive flag, a delay and a millisecond
        /// timestamp.
        /// </summary>
        void SendCwKey(long burst, int sequence, double atMs,
                       bool down, bool keepalive, int delayMs);
    }

    public interface IRemoteCwTextSender
    {
        FT710Remote.Radio.RadioState State { get; }
        bool SupportsCwText { get; }
        bool CwTextActive { get; }
        System.Threading.Tasks.Task<bool> SendCwTextAsync(string text,
                                                          int wpm,
                                                          TimeSpan expected,
                                                          System.Threading.CancellationToken token);
        void StopCwText();
    }
}
