/*
 * Checks that a CAT client's read and a rigctl client's frequency set both reach the traffic
 * buffer and the timing recorder. Both are hooked to the radio's CatTransactionCompleted event and
 * the rigctl server's Trace event before either server starts, so no transaction is missed.
 */
using FT710Remote.Cat;
using FT710Remote.Radio;

namespace FT710Remote.Tests.Cat;

public class CatTrafficTests
{
    [Fact]
    public async Task TheTrafficViewAndTheTimingRecorderSeeEachSharedTransaction()
    {
        var radio = new RadioService();
        radio.Connect(mock: true);
        await using var cat = new CatTcpServer(radio);
        await using var rigctl = new RigctlTcpServer(radio);
        // Wired as the main view model wires them.
        var traffic = new CatTrafficBuffer(500);
        var timing = new CatShareTimingRecorder();
        radio.CatTransactionCompleted += traffic.Record;
        radio.CatTransactionCompleted += timing.RecordCat;
        rigctl.Trace += traffic.RecordRigctl;
        rigctl.Trace += timing.RecordRigctl;
        await cat.StartAsync(CatLine.FreePort());
        await rigctl.StartAsync(CatLine.FreePort());

        using (var logger = CatLine.Tcp(cat.Port))
            logger.Ask("FA;");
        using (var hamlib = CatLine.Tcp(rigctl.Port))
            hamlib.Ask("F 14074000\n", "\n");

        var lines = traffic.Snapshot().Select(e => e.Text).ToList();
        Assert.Contains("physical CAT command written: FA;", lines);
        Assert.Contains(lines, l => l.StartsWith("radio reply received") && l.EndsWith(": FA014195000;"));
        // The rigctl line pairs the Hamlib text with the CAT command it became; the physical write
        // of that command is recorded as a line of its own.
        Assert.Contains("rigctl dispatch to CAT endpoint: F 14074000 · FA014074000;", lines);
        Assert.Contains("physical CAT command written: FA014074000;", lines);
        // The Hamlib reply can be recorded after the dispatch, so the test waits for it before
        // taking the single SET_FREQUENCY record.
        Assert.True(SpinWait.SpinUntil(() => timing.Snapshot().Any(r => r.SafeHamlibReply == "RPRT 0"), 3000));
        var set = timing.Snapshot().Single(r => r.CommandType == "SET_FREQUENCY");
        Assert.Equal(("FA014074000;", "MEDIUM"), (set.SafeRawCatCommand, set.Priority));
        Assert.NotNull(set.RadioWrittenAt);
        radio.Disconnect();
    }
}
