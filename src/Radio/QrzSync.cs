namespace FT710Remote.Radio
{
    /// <summary>
    /// Pending is the default, so a new item counts as not yet sent.
    /// Corrected: edited here after QRZ had it, so QRZ's copy is out of date. Added last so the
    /// numbers stored in existing logbooks keep their meaning.
    /// </summary>
    public enum QrzSync { Pending, Sent, AlreadyThere, Failed, Corrected }
}
