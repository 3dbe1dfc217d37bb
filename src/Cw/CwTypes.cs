/*
 * Enums for CW pitch lock, paddle keying mode and paddle input.
 */
namespace FT710Remote.Cw;

public enum CwPitchLock
{
    NoSignal,
    Locked,
    Offset
}

public enum PaddleMode
{
    Straight,
    IambicA,
    IambicB
}

public enum PaddleSource
{
    Off,
    SerialPort,
    CtrlKeys
}
