using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FT710Remote.Cw;

/// <summary>
/// Incremental CTC beam search with lexicon, callsign and history priors.
/// Frames are pushed in chunks; settled text is returned after each push
/// and the remainder is carried into the next one.
///
/// KeepAlternatives: several survivors are carried between pushes and only
/// the prefix every survivor agrees on is committed, bounded by the held
/// word and held character age limits. Otherwise the best beam is committed
/// up to its last space.
/// </summary>
public sealed class HamSenseCtc
{
    public sealed record Weights
    {
        public int Beam { get; init; } = 10;
        public double Prune { get; init; } = -9.0;
        public double Alpha { get; init; } = 1.5;
        public double Beta { get; init; } = 1.0;
        public double Word { get; init; } = 1.5;
        public double Call { get; init; } = 2.0;
        public double ShortCall { get; init; } = 0.5;
        public double Repeat { get; init; } = 5.0;
        public double Number { get; init; } = 1.0;
        public double Oov { get; init; } = -3.0;
        public double OovPerChar { get; init; } = -0.4;
        public double Long { get; init; } = -1.0;
        public int LongFrom { get; init; } = 7;
    }

    private readonly Weights _w;
    private readonly History _history;
    private Node? _pending;
    private double _pb = 0, _pnb = double.NegativeInfinity;
    private List<Beam>? _carried;
    private string _pendingText = "";

    public HamSenseCtc(Weights? weights = null, History? history = null)
    {
        _w = weights ?? new Weights();
        _history = history;
    }

    public void Reset()
    {
        _pending = null; _pendingText = ""; _pb = 0; _pnb = double.NegativeInfinity;
        _carried = null;
    }

    /// <summary>
    /// true = carry several survivors and commit what they agree on;
    /// false = commit the best beam up to its last space.
    /// </summary>
    public bool KeepAlternatives { get; init; }

    private static double WordEndTime(Node? tail, string text, int from)
    {
        // end is the index of the last character before the next space at or after from; if there
        // is no such space it becomes -2 and no node matches.
        int end = text.IndexOf(' ', from) - 1;
        int i = text.Length - 1;
        // Walks back from the tail while counting text positions down from the end, so node and
        // character indices line up.
        for (var n = tail; n != null; n = n.Parent, i--)
            if (i == end) return n.Time;
        return double.NegativeInfinity;
    }

    public List<(double, char)> Push(
        ReadOnlySpan<float> logProbs, int frames, double firstTime, double hop, bool last)
    {
        var beams = _carried
            ?? new List<Beam> { new(_pendingText, _pending, _pb, _pnb, 0, Empty) };
        _carried = null;
        var next = new Dictionary<string, Beam>(StringComparer.Ordinal);
        var order = new List<Beam>();

        for (int f = 0; f < frames; f++)
        {
            // Each frame holds 43 log-probabilities: index 0 is the blank, index i >= 1 is the
            // character Cs[i - 1].
            var lp = logProbs.Slice(f * 43, 43);
            double lb = lp[0];
            // A frame whose blank log-probability exceeds PureBlank (blank probability above about
            // 0.998) creates no new beams and skips the per-character loop.
            if (lb > PureBlank)
            {
                // A pure-blank frame only advances the existing beams.
                foreach (var b in beams)
                {
                    // Under a blank-dominated frame, repeating the last character still feeds the
                    // non-blank score, so a held symbol is not lost.
                    double nb = b.Text.Length > 0
                        ? LogAdd(b.Pnb + lp[LastClass(b.Text)], double.NegativeInfinity)
                        : double.NegativeInfinity;
                    b.Pb = LogAdd(b.Pb, b.Pnb) + lb;
                    b.Pnb = nb;
                }
                continue;
            }
            next.Clear(); order.Clear();
            double t = firstTime + f * hop;
            foreach (var b in beams)
            {
                double pAny = LogAdd(b.Pb, b.Pnb);
                // Staying on the same text: any beam plus a blank ends in blank, and a repeat of
                // the last class collapses into it without adding a character.
                var nb1 = Get(next, order, b.Text, b.Tail, b, 0, b.Words);
                nb1.Pb = LogAdd(nb1.Pb, pAny + lb);
                int lastIx = b.Text.Length > 0 ? LastClass(b.Text) : -1;
                if (lastIx >= 0)
                    nb1.Pnb = LogAdd(nb1.Pnb, b.Pnb + lp[lastIx]);

                for (int ix = 1; ix < 43; ix++)
                {
                    if (lp[ix] <= _w.Prune) continue;
                    char c = Cs[ix - 1];
                    Beam dst;
                    double give;
                    if (ix == 1) // space
                    {
                        // A space is never emitted first or twice in a row, so words are always
                        // separated by exactly one space.
                        if (b.Text.Length == 0) continue;
                        if (b.Text[^1] == ' ') continue;
                        var word = CurrentWord(b.Text);
                        // The language-model score of a word is added once, at the space that
                        // closes it, and the word joins this beam's settled set.
                        dst = Get(next, order, b.Text + " ", new Node(' ', t, b.Tail), b,
                            WordScore(word, b.Words), b.Words.Add(word));
                    }
                    else
                        dst = Get(next, order, b.Text + c, new Node(c, t, b.Tail), b,
                            0, b.Words);
                    // A character equal to the last one extends the text only from a blank-ending
                    // path; otherwise CTC would merge the two into one symbol.
                    give = lastIx == ix ? b.Pb : pAny;
                    dst.Pnb = LogAdd(dst.Pnb, give + lp[ix]);
                }
            }
            // Beams merge by text in Get, keep their first-seen order, and only the top Beam by
            // Total survive each frame.
            beams = order.OrderByDescending(Total).Take(_w.Beam).ToList();
        }

        if (!last) return KeepAlternatives ? CommitAgreed(beams, firstTime + frames * hop) : Commit(beams);
        return Finish(beams);
    }

    /// <summary>
    /// Commits the prefix, up to a space, that every survivor shares. Held
    /// text is capped: at most two open spaces, no word ending more than
    /// MaxHeldWordSeconds ago, and no character older than MaxHeldSeconds.
    /// Survivors that disagree with a capped commit are dropped; the rest
    /// are carried into the next push.
    /// </summary>
    private List<(double, char)> CommitAgreed(List<Beam> beams, double now)
    {
        var best = beams[0];
        foreach (var b in beams) if (Total(b) > Total(best)) best = b;
        int agreed = best.Text.LastIndexOf(' ') + 1;
        // Shrinks the agreed prefix one word at a time until every survivor starts with it; it
        // never grows past the best beam's last space.
        while (agreed > 0 && !beams.All(b =>
            b.Text.Length >= agreed
            && string.CompareOrdinal(b.Text, 0, best.Text, 0, agreed) == 0))
            agreed = agreed >= 2 ? best.Text.LastIndexOf(' ', agreed - 2) + 1 : 0;
        int comb = best.Text.LastIndexOf(' ') + 1;
        bool capped = false;
        // Hold at most two open spaces.
        while (best.Text.AsSpan(agreed, comb - agreed).Count(' ') > 2)
        { agreed = best.Text.IndexOf(' ', agreed) + 1; capped = true; }
        // Close words that ended more than MaxHeldWordSeconds ago.
        while (agreed < comb && WordEndTime(best.Tail, best.Text, agreed) < now - MaxHeldWordSeconds)
        { agreed = best.Text.IndexOf(' ', agreed) + 1; capped = true; }
        // Release characters of the open word older than MaxHeldSeconds.
        var chars = Chars(best.Tail);
        // Reads the first open-word character (or the first uncommitted one, if agreed has already
        // passed comb); if it is stale, open-word characters are released one by one.
        if (comb < chars.Count && chars[System.Math.Max(agreed, comb)].t
            < now - MaxHeldSeconds)
        {
            agreed = System.Math.Max(agreed, comb);
            while (agreed < chars.Count && chars[agreed].t < now - MaxHeldSeconds)
                agreed++;
            capped = true;
        }
        // After a forced commit, survivors that disagree with the committed prefix cannot
        // continue, so they are dropped.
        if (capped)
            beams = beams.Where(b => b.Text.Length >= agreed
                && string.CompareOrdinal(b.Text, 0, best.Text, 0, agreed) == 0).ToList();
        var eff = chars.GetRange(0, agreed);
        // Scores are renormalised against the best beam so they stay near zero across pushes; a
        // negative-infinity total would turn every score into NaN, so 0 is used.
        double keep = LogAdd(best.Pb, best.Pnb);
        if (double.IsNegativeInfinity(keep)) keep = 0;
        var news = new List<Beam>(beams.Count);
        foreach (var b in beams)
        {
            Node? tail = null;
            // Rebuilds each survivor's node chain from its uncommitted characters only, keeping
            // their original times.
            foreach (var (t, c) in Chars(b.Tail).Skip(agreed)) tail = new Node(c, t, tail);
            news.Add(new Beam(
                b.Text[agreed..], tail, b.Pb - keep, b.Pnb - keep, b.Lm, b.Words));
        }
        _carried = news;
        Remember(new string(eff.Select(x => x.c).ToArray()));
        return eff;
    }

    private List<(double, char)> Finish(List<Beam> beams)
    {
        // The last word has no closing space, so it is scored here.
        var beam = beams[0];
        double best = double.NegativeInfinity;
        foreach (var b in beams)
        {
            // The open word has no closing space yet, so its score is added here, scaled by Alpha
            // like Lm.
            double v = Total(b) + _w.Alpha * WordScore(CurrentWord(b.Text), b.Words);
            if (v > best) { best = v; beam = b; }
        }
        var result = Chars(beam.Tail);
        Remember(beam.Text);
        // Clears all carried state so the next Push starts a fresh utterance.
        Reset();
        return result;
    }

    private List<(double, char)> Commit(List<Beam> beams)
    {
        // Commit the best beam up to its last space; keep the rest pending.
        var best = beams[0];
        foreach (var b in beams) if (Total(b) > Total(best)) best = b;
        var chars = Chars(best.Tail);
        // Everything up to and including the last space is settled; cut is 0 if there is no space,
        // so nothing is emitted.
        int cut = chars.FindLastIndex(x => x.c == ' ') + 1; // settled word end
        var eff = chars.GetRange(0, cut);
        var pend = chars.GetRange(cut, chars.Count - cut);

        Node? tail = null;
        foreach (var (t, c) in pend) tail = new Node(c, t, tail);
        _pending = tail;
        _pendingText = new string(pend.Select(x => x.c).ToArray());

        double keep = LogAdd(best.Pb, best.Pnb);
        // Pending text restarts from normalised blank and non-blank scores; Lm and the settled
        // word set are not carried.
        _pb = best.Pb - keep; _pnb = best.Pnb - keep;
        Remember(new string(eff.Select(x => x.c).ToArray()));
        return eff;
    }

    private void Remember(string text)
    {
        if (_history == null) return;
        foreach (var w in text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            _history.Add(w);
    }

    private static List<(double t, char c)> Chars(Node? tail)
    {
        var l = new List<(double, char)>();
        for (var n = tail; n != null; n = n.Parent) l.Add((n.Time, n.Char));
        l.Reverse();
        return l;
    }

    private static Beam Get(Dictionary<string, Beam> next, List<Beam> order,
        string text, Node tail, Beam @from, double extraLm, WordSet words)
    {
        if (next.TryGetValue(text, out var b)) return b;
        b = new Beam(text, tail, double.NegativeInfinity, double.NegativeInfinity,
            @from.Lm + extraLm, words);
        next[text] = b;
        order.Add(b);
        return b;
    }

    private double Total(Beam b)
    {
        int lw = b.Text.Length - 1 - b.Text.LastIndexOf(' ');
        // Each character beyond LongFrom in the current word costs Long; e.g. with the default
        // weights a 10-letter word gets -3, scaled by Alpha.
        double pen = _w.Long * Math.Max(0, lw - _w.LongFrom);
        // Beta rewards length so that short beams with few emissions do not win by default.
        return LogAdd(b.Pb, b.Pnb) + _w.Alpha * (b.Lm + pen) + _w.Beta * b.Text.Length;
    }

    private static string CurrentWord(string text)
    {
        int start = text.LastIndexOf(' ') + 1;
        return text[start..];
    }

    private static int LastClass(string text)
    {
        // Cs starts at class 1, so the class index is the position in Cs plus one; a space maps to
        // class 1.
        int i = Cs.IndexOf(text[^1]) + 1;
        return i;
    }

    /// <summary>
    /// Language-model score of one settled word: a bonus for known words,
    /// callsigns (with an extra bonus when heard before in this beam or in
    /// the history) and numbers; a length-dependent penalty otherwise.
    /// </summary>
    internal double WordScore(string word, WordSet earlier)
    {
        if (word.Length == 0) return 0.0;
        if (HamWords.Contains(word)) return _w.Word;
        int kind = CallKind(word);
        if (kind > 0)
        {
            double s = kind == 2 ? _w.Call : _w.ShortCall;
            // The repeat bonus applies to call signs already settled earlier in this beam or held
            // in the shared history.
            if (earlier.Contains(word) || (_history?.Contains(word) ?? false))
                s += _w.Repeat;
            return s;
        }
        if (NumberPattern.IsMatch(word)) return _w.Number;
        // e.g. with the default weights an unknown 5-letter word scores -3 + 5 × -0.4 = -5.
        return _w.Oov + _w.OovPerChar * word.Length;
    }

    /// <summary>
    /// Classifies a callsign word: 2 for a listed call or a listed prefix
    /// with a suffix longer than one letter, 1 for a listed prefix with a
    /// one-letter suffix, 0 otherwise. The longest slash-separated segment
    /// matching CallPattern decides.
    /// </summary>
    internal static int CallKind(string word)
    {
        // Words shorter than 3 characters, longer than 12, or with more than two slashes are never
        // call signs.
        if (word.Length < 3 || word.Length > 12 || word.Count(c => c == '/') > 2) return 0;
        string? best = null;
        foreach (var seg in word.Split('/', System.StringSplitOptions.RemoveEmptyEntries))
            if (CallPattern.IsMatch(seg) && (best == null || seg.Length > best.Length))
                best = seg;
        if (best == null) return 0;
        if (FT710Remote.Logbook.PrefixLocator.IsListedCall(best)) return 2;
        if (!FT710Remote.Logbook.PrefixLocator.HasListedPrefix(best, 4)) return 0;
        // Group 3 is the letter suffix; any suffix other than a single letter counts as a full
        // call sign.
        if (CallPattern.Match(best).Groups[3].Length != 1) return 2;
        return 1;
    }

    private static double LogAdd(double a, double b)
    {
        if (double.IsNegativeInfinity(a)) return b;
        if (double.IsNegativeInfinity(b)) return a;
        double m = Math.Max(a, b);
        return m + Math.Log(Math.Exp(a - m) + Math.Exp(b - m));
    }

    private static WordSet Empty => WordSet.EmptySet;

    /// <summary>
    /// Store of the most recently heard words, shared across decodes.
    /// </summary>
    public sealed class History
    {
        private const int Capacity = 64;
        private readonly LinkedList<string> _order = new();
        private readonly HashSet<string> _set = new(StringComparer.Ordinal);

        public bool Contains(string word) { lock (_set) return _set.Contains(word); }

        public void Add(string word)
        {
            lock (_set)
            {
                // A repeated word moves to the newest end, so only the oldest unrepeated words are
                // evicted.
                if (!_set.Add(word)) { _order.Remove(word); _order.AddLast(word); return; }
                _order.AddLast(word);
                // The oldest word is dropped once the store holds more than 64 words.
                if (_order.Count > Capacity) { _set.Remove(_order.First!.Value); _order.RemoveFirst(); }
            }
        }

        public void Clear() { lock (_set) { _set.Clear(); _order.Clear(); } }
    }

    /// <summary>
    /// Immutable singly-linked set of the words settled in one beam, shared
    /// between a beam and its extensions.
    /// </summary>
    internal sealed class WordSet
    {
        /// <summary>
        /// The empty set's sentinel node has a null word; no word passed to Contains is null, so it
        /// never matches.
        /// </summary>
        public static readonly WordSet EmptySet = new WordSet(null!, null);
        private readonly string _word;
        private readonly WordSet? _rest;
        private WordSet(string word, WordSet? rest)
        {
            _word = word; _rest = rest;
        }
        /// <summary>
        /// Adding an existing word returns the same instance, so the chain holds no duplicates.
        /// </summary>
        public WordSet Add(string word) => Contains(word) ? this : new WordSet(word, this);
        public bool Contains(string word)
        {
            for (var s = this; s != null; s = s._rest)
                if (s._word == word) return true;
            return false;
        }
    }

    private sealed class Node
    {
        public Node(char c, double time, Node? parent) { Char = c; Time = time; Parent = parent; }
        public char Char { get; }
        public double Time { get; }
        public Node? Parent { get; }
    }

    private sealed class Beam
    {
        /// <summary>
        /// Pb and Pnb are the log-probabilities of this text ending in blank and in a non-blank;
        /// they change in place while the frame is being built.
        /// </summary>
        public double Pb, Pnb;
        public string Text { get; }
        public Node? Tail { get; }
        public double Lm { get; }
        public WordSet Words { get; }
        public Beam(string text, Node? tail, double pb, double pnb, double lm, WordSet words)
        {
            Text = text; Tail = tail; Pb = pb; Pnb = pnb; Lm = lm; Words = words;
        }
    }

    private static readonly Regex CallPattern = new(@"^([A-Z]{1,2}|[0-9][A-Z]|[A-Z][0-9])([0-9]{1,2})([A-Z]{1,4})$",
        RegexOptions.Compiled);
    private static readonly Regex NumberPattern =
        new(@"^(?:[0-9]{1,4}|[0-9]{1,3}[NTO]{0,3}|[5][NN9][NN9])$", RegexOptions.Compiled);
    /// <summary>
    /// Held-text limits for KeepAlternatives: words that ended more than
    /// MaxHeldWordSeconds ago and characters older than MaxHeldSeconds are
    /// committed.
    /// </summary>
    internal const int MaxHeldWords = 2;
    internal const double MaxHeldSeconds = 3.0;
    internal const double MaxHeldWordSeconds = 4.0;

    // indices 1.. of the 43-class output (_, space, A-Z, 0-9, /?=.,)
    private const int Space = 1;
    private const string Cs = " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789/?=.,";
    private const double PureBlank = -0.002;
    /// <summary>Common CW words and abbreviations.</summary>
    private static readonly HashSet<string> HamWords = new(
        ("0 1 2 3 339 4 449 5 539 549 559 579 59 599 5NN 6 7 72 73 8 88 9 ABOUT ABT AF AFTER AGAIN AGE AGN AGREE AL ALEX ALL ALREADY ALWAYS AMPLIFIER AND ANDY ANT ANTENNA ANTENNAS ANY AR ARE AROUND AS AUTUMN BACK BAND BANDS BAREFOOT BCNU BEAM BECAUSE BEEN BEFORE BERLIN BEST BK BOB BOSTON BOY BREAKFAST BT BUG BUREAU BUSY BUT C CALL CAN CAR CARD CARDIFF CAT CFM CHILDREN CITY CLOUDY CLUB COAST COFFEE COLD COME COMPUTER CONDITIONS CONDX CONTEST COOL COPY COULD COUNTRY CPY CQ CUAGN CUL DAUGHTER DAVE DAY DE DID DIFFERENT DINNER DIPOLE DIRECT DOCTOR DOG DOWN DR DUBLIN DWN DX EACH EAST ED EMAIL ENGINEER ENJOY ENJOYED ENN EQSL ES EU EVENING EVERY FADING FAMILY FAR FARMER FAST FB FEET FER FIND FINE FINISH FIRST FOGGY FOR FRANK FRIEND FROM GA GARDEN GD GE GEORG GET GL GM GN GOOD GRANDSON GREAT GUD HAD HANS HAPPY HAS HAVE HELSINKI HER HERE HI HIGH HIHI HIM HIS HOLIDAY HOME HOPE HOT HOUSE HOW HPE HR HUSBAND HW INTERNET IOTA IS ITS IVAN JAN JIM JOHN JOSE JUST K KARL KEY KEYER KN KNOW KW LAST LATER LEAVE LEEDS LET LICENSE LICENSED LIKE LITTLE LOG LONDON LONG LOOK LOOP LOTW LOUD LUIS LUNCH LYON MADE MADRID MAKE MAN MANY MARK MEETING METERS MIKE MNI MONTH MORE MORNING MOST MOUNTAIN MUCH MUNICH MUST MY NA NAME NATE NEAR NEVER NEW NEXT NICE NIGHT NO NOISE NORTH NOT NOW NR NW OC OK OLD OLE OM ONE ONLY OP OPERATING OPERATOR OSLO OTHER OUR OUT OVER OVERCAST PADDLE PARIS PAUL PETER PIET PILOT PLACE PLEASE POTA POWER PRACTICE PRAGUE PROPAGATION PSE PUT PWR QRL QRM QRN QRO QRP QRQ QRS QRT QRU QRV QRX QRZ QSB QSL QSO QSY QTH QUIET R RADIO RAIN RAINY RECEIVING RETIRED RIG RIGA RIGHT RIVER ROME RPRT RR RST SA SAID SAILOR SAY SEA SEE SENDING SHE SHOP SIG SIGNAL SIGNALS SIGS SK SLEEP SLOW SMALL SNOW SOME SON SOON SOTA SOUTH SPEED SPRING SRI START STATIC STATION STEVE STILL STORM STRAIGHT STRONG SUCH SUMMER SUNNY SYDNEY TAKE TEA TEACHER TEMP TEST THAN THANKS THAT THE THEIR THEM THEN THERE THESE THEY THING THINK THIS THREE TIME TIRED TKS TNX TODAY TOKYO TOM TOMORROW TOO TOWER TOWN TRANSCEIVER TT TU TWO UNDER UP UR USE VERTICAL VERY VIENNA VILLAGE VY WAITING WANT WARM WARSAW WAS WATER WATTS WAY WEAK WEATHER WEEK WEEKEND WELL WENT WERE WEST WHAT WHEN WHERE WHICH WHILE WHO WIFE WINDY WINTER WIRE WITH WORD WORK WORKING WORLD WOULD WRITE WWFF WX XYL YEAR YESTERDAY YL YOU YOUR YRS ZURICH".Split(' ')),
        StringComparer.Ordinal);
}
