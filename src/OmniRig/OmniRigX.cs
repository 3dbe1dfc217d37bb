/*
 * Provides the COM objects clients work with: one OmniRigX root per activation, two RigX rigs
 * beneath it, and a PortBitsX for each rig. Rig1 is bound to the server's shared OmniRigBridge,
 * while Rig2 has no bridge, so it reads as zeros and "NONE" and ignores every write. RigX getters
 * read the bridge's current Snapshot, and setters and mode methods forward to bridge setters.
 * Events come either from the server host or from custom-command replies, and all of them pass
 * through Fire, which calls each subscriber separately.
 */
using System;
using System.Runtime.InteropServices;
using static FT710Remote.OmniRig.RigAccess;

namespace FT710Remote.OmniRig
{
    /// <summary>
    /// OmniRigX, the root object: the event source and the holder of the two Rig objects (RigX).
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IOmniRigXEvents))]
    [Guid("0839E8C6-ED30-4950-8087-966F970F0CAE")]
    public sealed class OmniRigX : IOmniRigX
    {
        private readonly RigX _rig1;
        private readonly RigX _rig2;

        public delegate void VisibleChangeHandler();
        public delegate void RigTypeChangeHandler(int RigNumber);
        public delegate void StatusChangeHandler(int RigNumber);
        public delegate void ParamsChangeHandler(int RigNumber, int Params);
        public delegate void CustomReplyHandler(int RigNumber, object Command, object Reply);

        /// <summary>
        /// Exposed to COM clients as connection-point events through the ComSourceInterfaces
        /// attribute above.
        /// </summary>
        public event VisibleChangeHandler VisibleChange;
        public event RigTypeChangeHandler RigTypeChange;
        public event StatusChangeHandler StatusChange;
        public event ParamsChangeHandler ParamsChange;
        public event CustomReplyHandler CustomReply;

        internal OmniRigX(OmniRigBridge bridge)
        {
            _rig1 = new RigX(this, bridge);
            // A null bridge is what makes every RigX member return empty values and ignore writes.
            _rig2 = new RigX(this, null);
        }

        public int InterfaceVersion => 0x101;
        public int SoftwareVersion => 0x10014;

        public IRigX Rig1 => _rig1;
        public IRigX Rig2 => _rig2;

        /// <summary>The dialog is never shown.</summary>
        public bool DialogVisible { get => false; set { } }

        // ----- Events -----

        internal void FireStatus(int rig)
            => Fire(StatusChange, d => ((StatusChangeHandler)d)(rig));

        internal void FireParams(int rig, int bits)
            => Fire(ParamsChange, d => ((ParamsChangeHandler)d)(rig, bits));

        internal void FireRigType(int rig)
            => Fire(RigTypeChange, d => ((RigTypeChangeHandler)d)(rig));

        internal void FireCustom(int rig, byte[] command, byte[] reply)
            => Fire(CustomReply, d => ((CustomReplyHandler)d)(rig, command, reply));

        internal void FireVisible()
            => Fire(VisibleChange, d => ((VisibleChangeHandler)d)());

        // A misbehaving client listener must never abort an event another one is waiting for.
        private static void Fire(Delegate handlers, Action<Delegate> call)
        {
            if (handlers == null) return;
            // Each subscriber is invoked on its own, so an exception from one does not stop the
            // others from receiving the event.
            foreach (var d in handlers.GetInvocationList())
            {
                try { call(d); } catch { }
            }
        }
    }

    /// <summary>
    /// RigX. Rig 1 is the live bridge to the FT-710; Rig 2 is an empty OmniRig rig
    /// (RigType NONE) for programs that ask for both.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class RigX : IRigX
    {
        private readonly OmniRigX _owner;
        private readonly OmniRigBridge _bridge;
        private readonly PortBitsX _portBits = new PortBitsX();

        internal RigX(OmniRigX owner, OmniRigBridge bridge)
        {
            _owner = owner;
            _bridge = bridge;
        }

        /// <summary>
        /// Null when there is no bridge. Each property reads a fresh snapshot, so methods that need
        /// several fields copy S once into a local first, which keeps all the fields from the same
        /// moment.
        /// </summary>
        private OmniRigBridge.Snapshot S => _bridge?.State;

        public string RigType => _bridge != null ? "FT-710" : "NONE";

        /// <summary>
        /// The readable mask has RitOffset, Rit and Xit but not VfoA, VfoB, VfoEqual or VfoSwap.
        /// The writeable mask has the reverse for those, matching the setters below, which discard
        /// Rit, Xit and RitOffset writes.
        /// </summary>
        public int ReadableParams => _bridge != null ? (int)(Pm.Freq | Pm.FreqA | Pm.FreqB
            | Pm.Pitch | Pm.RitOffset | Pm.VfoAA | Pm.VfoAB | Pm.VfoBA | Pm.VfoBB
            | Pm.SplitOn | Pm.SplitOff | Pm.RitOn | Pm.RitOff | Pm.XitOn | Pm.XitOff | Pm.Rx | Pm.Tx
            | Pm.ModeCW | Pm.ModeCWR | Pm.ModeUSB | Pm.ModeLSB
            | Pm.ModeDatD | Pm.ModeDatU | Pm.ModeFM | Pm.ModeAM) : 0;

        public int WriteableParams => _bridge != null ? (int)(Pm.Freq | Pm.FreqA | Pm.FreqB
            | Pm.Pitch | Pm.VfoAA | Pm.VfoAB | Pm.VfoBA | Pm.VfoBB
            | Pm.VfoA | Pm.VfoB | Pm.VfoEqual | Pm.VfoSwap
            | Pm.SplitOn | Pm.SplitOff | Pm.Rx | Pm.Tx
            | Pm.ModeCW | Pm.ModeCWR | Pm.ModeUSB | Pm.ModeLSB
            | Pm.ModeDatD | Pm.ModeDatU | Pm.ModeFM | Pm.ModeAM) : 0;

        /// <summary>
        /// True if any bit of Param is supported. For example, Pm.Freq | Pm.VfoA counts as readable
        /// because Freq is.
        /// </summary>
        public bool IsParamReadable(int Param) => (ReadableParams & Param) != 0;
        public bool IsParamWriteable(int Param) => (WriteableParams & Param) != 0;

        public int Status => _bridge?.Status ?? 0;
        public string StatusStr => RigStatus.Text(Status);

        public int Freq { get => S?.Freq ?? 0; set => _bridge?.SetFreq(value); }
        public int FreqA { get => S?.FreqA ?? 0; set => _bridge?.SetFreqA(value); }
        public int FreqB { get => S?.FreqB ?? 0; set => _bridge?.SetFreqB(value); }
        /// <summary>
        /// RitOffset, Rit and Xit can only be read; values assigned to them are discarded.
        /// </summary>
        public int RitOffset { get => S?.RitOffset ?? 0; set { } }
        public int Pitch { get => S?.Pitch ?? 0; set => _bridge?.SetPitch(value); }
        public int Vfo { get => S?.Vfo ?? 0; set => _bridge?.SetVfo(value); }
        public int Split { get => S?.Split ?? 0; set => _bridge?.SetSplit(value); }
        public int Rit { get => S?.Rit ?? 0; set { } }
        public int Xit { get => S?.Xit ?? 0; set { } }
        public int Tx { get => S?.Tx ?? 0; set => _bridge?.SetTx(value); }
        public int Mode { get => S?.Mode ?? 0; set => _bridge?.SetMode(value); }

        /// <summary>
        /// Does nothing, for either rig.
        /// </summary>
        public void ClearRit() { }

        // VFO A receives and transmits, and split is switched off, so an earlier
        // SPLIT doesn't survive into the new simplex operation.
        public void SetSimplexMode(int Freq)
        {
            if (_bridge == null) return;
            // The VFO is set first, then the frequency, then split, so the new frequency lands on
            // the VFO that is now receiving and transmitting.
            _bridge.SetVfo((int)Vf.VfoAA);
            _bridge.SetFreqA(Freq);
            _bridge.SetSplit((int)SplitState.SplitOff);
        }

        public void SetSplitMode(int RxFreq, int TxFreq)
        {
            if (_bridge == null) return;
            // VfoAB receives on A and transmits on B. This matches GetTxFrequency, which reads
            // FreqB for VfoAB.
            _bridge.SetVfo((int)Vf.VfoAB);
            _bridge.SetFreqA(RxFreq);
            _bridge.SetFreqB(TxFreq);
            _bridge.SetSplit((int)SplitState.SplitOn);
        }

        public int FrequencyOfTone(int Tone)
        {
            var s = S;
            if (s == null) return 0;

            var tone = Tone;
            // In CW and CWR the pitch is subtracted first, and CWR and LSB flip the sign. For
            // example, CW with Pitch 600, tone 700 and Freq 7000000 gives 7000100. LSB with tone
            // 1000 and Freq 7100000 gives 7099000.
            if (s.Mode == (int)Md.ModeCW || s.Mode == (int)Md.ModeCWR) tone -= s.Pitch;
            if (s.Mode == (int)Md.ModeCWR || s.Mode == (int)Md.ModeLSB) tone = -tone;
            return tone + s.Freq;
        }

        public void SendCustomCommand(object Command, int ReplyLength, object ReplyEnd)
        {
            if (_bridge == null) return;

            // Only a byte array or a string, taken as ASCII, is accepted. Any other type, or an
            // empty command, is silently dropped.
            byte[] cmd = Command switch
            {
                byte[] b => b,
                string txt => System.Text.Encoding.ASCII.GetBytes(txt),
                _ => null,
            };
            if (cmd == null || cmd.Length == 0) return;

            // The terminator becomes a string; any other type is treated as no terminator.
            string end = ReplyEnd switch
            {
                byte[] b => System.Text.Encoding.ASCII.GetString(b),
                string txt => txt,
                _ => "",
            };

            // The reply is reported as a CustomReply event on the owning OmniRigX, always with rig
            // number 1.
            _bridge.SendCustom(cmd, ReplyLength, end, (c, reply) => _owner.FireCustom(1, c, reply));
        }

        public int GetRxFrequency()
        {
            var s = S;
            if (s == null) return 0;
            // VFO settings that receive on A use FreqA, and those that receive on B use FreqB.
            // Otherwise Freq is used, except that transmitting in split gives 0. The RIT offset is
            // added only when RIT is on.
            int freq = (s.Vfo == (int)Vf.VfoA || s.Vfo == (int)Vf.VfoAA || s.Vfo == (int)Vf.VfoAB) ? s.FreqA
                     : (s.Vfo == (int)Vf.VfoB || s.Vfo == (int)Vf.VfoBA || s.Vfo == (int)Vf.VfoBB) ? s.FreqB
                     : (s.Tx == (int)Pm.Tx && s.Split == (int)SplitState.SplitOn ? 0 : s.Freq);
            return freq + (s.Rit == (int)RitSta.RitOn ? s.RitOffset : 0);
        }

        public int GetTxFrequency()
        {
            var s = S;
            if (s == null) return 0;
            // AA and BA transmit on A, and AB and BB on B. Otherwise Freq counts only while
            // transmitting. The RitOffset value is added when XIT is on.
            int freq = (s.Vfo == (int)Vf.VfoAA || s.Vfo == (int)Vf.VfoBA) ? s.FreqA
                     : (s.Vfo == (int)Vf.VfoAB || s.Vfo == (int)Vf.VfoBB) ? s.FreqB
                     : (s.Tx == (int)Pm.Tx ? s.Freq : 0);
            return freq + (s.Xit == (int)Pm.XitOn ? s.RitOffset : 0);
        }

        public IPortBits PortBits => _portBits;
    }

    /// <summary>
    /// No real control lines: Lock always fails and every bit reads false.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class PortBitsX : IPortBits
    {
        /// <summary>
        /// Locking always fails, and no setter here reaches any hardware line.
        /// </summary>
        public bool Lock() => false;
        public bool Rts { get => false; set { } }
        public bool Dtr { get => false; set { } }
        public bool Cts => false;
        public bool Dsr => false;
        public void Unlock() { }
    }
}
