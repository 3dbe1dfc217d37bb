namespace FT710Remote.Radio;

/// <summary>
/// Which source a quick CQ button sends from: in CW the radio's own memory (when the connection
/// can play one), in any other mode the recorded voice message.
/// </summary>
public static class CqMessageRouter
{
    public static CqMessagePath Choose(string? mode, bool cwMemoryPlaybackSupported) => mode switch
    {
        "CW" or "CW-L" or "CW-R" => cwMemoryPlaybackSupported ? CqMessagePath.CwRadioMemory : CqMessagePath.Unavailable,
        _ => CqMessagePath.VoiceRecording,
    };
}
