namespace FT710Remote.Cat;

/// <summary>
/// Tells a CAT read, which the radio answers, from a set or an action, which it does not, so the
/// sharing servers know whether to wait for a reply. A read is the command's two letters plus only
/// the selector that picks what is read: "FA;", "MD0;", "RM5;", "SS05;", "EX030102;". Anything
/// longer carries a value and is a set: "FA014074000;", "MD02;", "EX0301021;".
/// </summary>
public static class CatCommandClassifier
{
    /// <summary>Length of the read form for the commands that take a selector; others read bare.</summary>
    private static readonly Dictionary<string, int> ReadLength = new(StringComparer.Ordinal)
    {
        ["AG"] = 3, ["RG"] = 3, ["SQ"] = 3, ["MD"] = 3, ["SM"] = 3, ["ML"] = 3, ["NR"] = 3,
        ["RL"] = 3, ["NB"] = 3, ["NL"] = 3, ["BC"] = 3, ["PA"] = 3, ["RA"] = 3, ["SH"] = 3,
        ["IS"] = 3, ["GT"] = 3, ["PR"] = 3, ["RM"] = 3, ["KM"] = 3,
        ["BP"] = 4, ["CO"] = 4, ["SS"] = 4,
        ["FD"] = 5, ["MR"] = 5, ["MT"] = 5,
        ["EX"] = 8,
    };

    /// <summary>Bare commands that act and answer nothing: copy VFO A to B, swap the VFOs.</summary>
    private static readonly HashSet<string> Actions = new(StringComparer.Ordinal) { "AB", "SV" };

    public static bool ExpectsReply(string command)
    {
        var body = command.Trim().TrimEnd(';').ToUpperInvariant();
        if (body.Length < 2 || Actions.Contains(body))
            return false;
        return body.Length == ReadLength.GetValueOrDefault(body[..2], 2);
    }
}
