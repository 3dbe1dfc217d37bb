/*
 * Runs SessionRecorder through several starts in one temporary folder, with each Begin judging the
 * run before it. A start after EndClean reports nothing. A start after a logged app error reports
 * its headline and start time. A start after a run that ended with neither reports a plain stop.
 */
using FT710Remote.Infrastructure;

namespace FT710Remote.Tests.Infrastructure;

public sealed class SessionRecorderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("session").FullName;

    public SessionRecorderTests() => SessionRecorder.Folder = _folder;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void ARunThatClosedCleanlyIsNotReportedAndOneThatDidntIsWithItsHeadlineAndStart()
    {
        // The first Begin has no earlier run to judge, so it returns null.
        Assert.Null(SessionRecorder.Begin("1.0.0"));
        SessionRecorder.EndClean();
        // Taking the time on both sides of this Begin lets StartedUtc be checked against a range.
        var before = DateTime.UtcNow;
        Assert.Null(SessionRecorder.Begin("1.0.0"));
        var after = DateTime.UtcNow;

        SessionRecorder.Log("connected FT-710 on COM5 @ 38400");
        SessionRecorder.MarkAppError(new InvalidOperationException("scope reader stopped"));
        Assert.Contains("APP ERROR System.InvalidOperationException: scope reader stopped", File.ReadAllText(Path.Combine(_folder, "session.log")));

        var crashed = SessionRecorder.Begin("1.0.0")!;
        Assert.Equal("710 Console stopped after an error (InvalidOperationException: scope reader stopped)", crashed.Headline);
        Assert.True(crashed.WorthReporting);
        Assert.InRange(crashed.StartedUtc, before, after);
        // The earlier run's log text is kept at PreviousLogPath.
        Assert.Contains("connected FT-710 on COM5", File.ReadAllText(SessionRecorder.PreviousLogPath));

        // No error, no EndClean and no Windows event log here: the run just stopped.
        var vanished = SessionRecorder.Begin("1.0.0")!;
        Assert.Equal(("710 Console stopped without closing", true), (vanished.Headline, vanished.WorthReporting));
        // No evidence file is written for a run that just stopped.
        Assert.False(File.Exists(SessionRecorder.EvidencePath));
    }
}
