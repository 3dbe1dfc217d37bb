/*
 * Each ESSB field is one bit, so Processor | MicEq equals 5.
 */
using System;

namespace FT710Remote.Radio
{
    [Flags]
    public enum EssbFields { None = 0, Processor = 1, ProcLevel = 2, MicEq = 4, ProcEq = 8 }
}
