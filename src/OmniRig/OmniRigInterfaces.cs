/*
 * Declares the COM interfaces of the OmniRig automation server so the program can bind to it:
 * IOmniRigX is the root object holding two rigs, IRigX reads and sets one rig's frequency, mode,
 * split, RIT/XIT and transmit state, IPortBits reaches that rig's serial control lines, and
 * IOmniRigXEvents is the event sink. Each Guid and DispId must match the server's type library,
 * and on the dual interfaces member order sets the vtable slots, so reordering or renumbering
 * members breaks calls.
 */
using System.Runtime.InteropServices;

namespace FT710Remote.OmniRig;

[ComVisible(true)]
[Guid("501A2858-3331-467A-837A-989FDEDACC7D")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IOmniRigX
{
    [DispId(1)]
    int InterfaceVersion { get; }

    [DispId(2)]
    int SoftwareVersion { get; }

    [DispId(3)]
    IRigX Rig1 { get; }

    [DispId(4)]
    IRigX Rig2 { get; }

    [DispId(5)]
    bool DialogVisible
    {
        // VariantBool marshals as the 16-bit COM VARIANT_BOOL, where true is -1, instead of the
        // default 4-byte Win32 BOOL.
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
        [param: MarshalAs(UnmanagedType.VariantBool)]
        set;
    }
}

/// <summary>
/// Dispatch-only, so the server raises these events by DispId alone; here the DispIds, not member
/// order, must match.
/// </summary>
[ComVisible(true)]
[Guid("2219175F-E561-47E7-AD17-73C4D8891AA1")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IOmniRigXEvents
{
    [DispId(1)]
    void VisibleChange();

    /// <summary>
    /// RigNumber says which rig, Rig1 or Rig2, the change concerns.
    /// </summary>
    [DispId(2)]
    void RigTypeChange(int RigNumber);

    [DispId(3)]
    void StatusChange(int RigNumber);

    [DispId(4)]
    void ParamsChange(int RigNumber, int Params);

    [DispId(5)]
    void CustomReply(int RigNumber, object Command, object Reply);
}

[ComVisible(true)]
[Guid("3DEE2CC8-1EA3-46E7-B8B4-3E7321F2446A")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IPortBits
{
    [DispId(1)]
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool Lock();

    [DispId(2)]
    bool Rts
    {
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
        [param: MarshalAs(UnmanagedType.VariantBool)]
        set;
    }

    [DispId(3)]
    bool Dtr
    {
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
        [param: MarshalAs(UnmanagedType.VariantBool)]
        set;
    }

    [DispId(4)]
    bool Cts
    {
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
    }

    [DispId(5)]
    bool Dsr
    {
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
    }

    [DispId(6)]
    void Unlock();
}

[ComVisible(true)]
[Guid("D30A7E51-5862-45B7-BFFA-6415917DA0CF")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IRigX
{
    [DispId(1)]
    string RigType
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
    }

    [DispId(2)]
    int ReadableParams { get; }

    [DispId(3)]
    int WriteableParams { get; }

    [DispId(4)]
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool IsParamReadable(int Param);

    [DispId(5)]
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool IsParamWriteable(int Param);

    [DispId(6)]
    int Status { get; }

    [DispId(7)]
    string StatusStr
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
    }

    [DispId(8)]
    int Freq { get; set; }

    [DispId(9)]
    int FreqA { get; set; }

    [DispId(10)]
    int FreqB { get; set; }

    [DispId(11)]
    int RitOffset { get; set; }

    [DispId(12)]
    int Pitch { get; set; }

    [DispId(13)]
    int Vfo { get; set; }

    [DispId(14)]
    int Split { get; set; }

    [DispId(15)]
    int Rit { get; set; }

    [DispId(16)]
    int Xit { get; set; }

    [DispId(17)]
    int Tx { get; set; }

    [DispId(18)]
    int Mode { get; set; }

    [DispId(19)]
    void ClearRit();

    [DispId(20)]
    void SetSimplexMode(int Freq);

    [DispId(21)]
    void SetSplitMode(int RxFreq, int TxFreq);

    [DispId(22)]
    int FrequencyOfTone(int Tone);

    /// <summary>
    /// Command and ReplyEnd are object so they marshal as VARIANTs, able to carry a string or a
    /// byte array.
    /// </summary>
    [DispId(23)]
    void SendCustomCommand(object Command, int ReplyLength, object ReplyEnd);

    [DispId(24)]
    int GetRxFrequency();

    [DispId(25)]
    int GetTxFrequency();

    [DispId(26)]
    IPortBits PortBits { get; }
}
