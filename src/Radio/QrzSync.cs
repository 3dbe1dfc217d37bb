namespace FT710Remote.Radio
{
    /// <summary>
    /// Pending is the default, so a new item counts as not yet sent.
    /// </summary>
    public enum QrzSync { Pending, Sent, AlreadyThere, Failed }
}
