/*
 * Unit tests of the runtime's parts, each working on its own temp folder. They cover the password
 * store and its lockout, the server connection file, the remote shutdown journal and its recovery
 * generation, the journal's last-good fallback, shutdown ticket redemption, boot-session storage
 * retry and the allowance forecast. A manual clock makes the timing deterministic, because time
 * only moves when a test calls Advance.
 */
using Bralazo.Runtime;
using Galnolio.Shared;
using Xunit;

namespace Galnolio.Tests;

public class RuntimeLogicTests
{
    /// <summary>
    /// Wall time is a fixed start plus everything passed to Advance. Timestamps count the advanced
    /// ticks, and the frequency is ticks per second, so elapsed-time readings agree with Advance.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        private readonly DateTimeOffset _start = new(2025, 3, 3, 9, 0, 0, TimeSpan.Zero);
        private TimeSpan _elapsed;
        public void Advance(TimeSpan by) => _elapsed += by;
        public override DateTimeOffset GetUtcNow() => _start + _elapsed;
        public override long GetTimestamp() => _elapsed.Ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    /// <summary>
    /// Counts the calls and always reports success, so a test can check whether a shutdown was
    /// requested without shutting anything down.
    /// </summary>
    private sealed class CountingShutdown : IShutdownAction
    {
        public int Requests;
        public ShutdownResult Request() { Requests++; return new(true); }
    }

    public sealed record Sample(int Value);

    private static string Root() => Directory.CreateTempSubdirectory("galnolio-").FullName;
    /// <summary>
    /// Gives 64 copies of one character as a fixed-length id or credential; different letters give
    /// distinct values.
    /// </summary>
    private static string Hex(char c) => new(c, 64);

    [Fact]
    public void AuthStoreVerifiesThePasswordAndLocksAfterTheConfiguredFailures()
    {
        var root = Root();
        var clock = new ManualClock();
        // The password is set through one instance and checked through a new one on the same
        // folder, so the test also covers reading it back from disk.
        Assert.NotNull(new AuthStore(root, clock).SetPassword("부모-1234", false, true));
        var store = new AuthStore(root, clock);
        Assert.True(store.Verify("부모-1234", false, 3, 5));
        // With a limit of 3, two wrong tries leave the store unlocked and the third locks it.
        // After that, even the right password is refused until the clock passes the 5 given as the
        // last argument; 6 minutes is enough.
        Assert.False(store.Verify("wrong", false, 3, 5));
        Assert.False(store.Verify("wrong", false, 3, 5));
        Assert.False(store.IsLocked);
        Assert.False(store.Verify("wrong", false, 3, 5));
        Assert.True(store.IsLocked);
        Assert.False(store.Verify("부모-1234", false, 3, 5));
        clock.Advance(TimeSpan.FromMinutes(6));
        Assert.True(store.Verify("부모-1234", false, 3, 5));
        // Only a derived form may reach auth.json; the plain password text must not appear in it.
        Assert.DoesNotContain("부모-1234", File.ReadAllText(Path.Combine(root, "auth.json")));
        Assert.Throws<ArgumentException>(() => store.SetPassword("", false, false));
    }

    [Fact]
    public void ServerConnectionStoreSavesLoadsAndForgets()
    {
        var root = Root();
        var store = new ServerConnectionStore(root, false);
        Assert.Null(store.Load());
        var connection = new ServerConnection("https://schedule.example", "device-1", "token-1");
        store.Save(connection);
        // A new store instance on the same folder loads an equal record, so the value really comes
        // from the file.
        Assert.Equal(connection, new ServerConnectionStore(root, false).Load());
        store.Forget();
        Assert.Null(store.Load());
        // Corrupt file contents make Load throw InvalidDataException instead of returning null as
        // it does for a missing file.
        File.WriteAllText(Path.Combine(root, "server-connection.bin"), "{damaged");
        Assert.Throws<InvalidDataException>(() => store.Load());
    }

    [Fact]
    public void RemoteShutdownWaitsCountsDownRequestsAndRefusesAnOldGeneration()
    {
        var root = Root();
        var clock = new ManualClock();
        string connection = Hex('c'), boot = Hex('b'), credential = Hex('a');
        var action = new CountingShutdown();
        var remote = new RemoteShutdownController(root, clock);
        var now = clock.GetUtcNow();
        // The command's effective time is ten minutes ahead and 15 is passed as the countdown. The
        // trace is: waiting at the start, countdown after 10 minutes, and requested after 15 more
        // seconds, with the shutdown action called once.
        remote.Receive(new(1, Guid.NewGuid().ToString("D"), "shutdown", boot, now, now.AddMinutes(10), credential,
            now.AddMinutes(10)), connection, boot, credential, 15, true);
        remote.Tick(connection, boot, credential, action.Request);
        Assert.Equal("waiting", remote.Receipt!.State);
        clock.Advance(TimeSpan.FromMinutes(10));
        remote.Tick(connection, boot, credential, action.Request);
        Assert.Equal("countdown", remote.Receipt!.State);
        clock.Advance(TimeSpan.FromSeconds(15));
        remote.Tick(connection, boot, credential, action.Request);
        Assert.Equal(("requested", 1), (remote.Receipt!.State, action.Requests));

        var journal = Path.Combine(root, "remote-shutdown.json");
        // Both the journal and its last-good copy are corrupt, so opening cannot recover silently
        // and reports RecoveryRequired.
        File.WriteAllText(journal, "{damaged");
        File.WriteAllText(journal + ".lastgood", "{damaged");
        var repaired = RemoteShutdownController.OpenForRuntime(root, clock, null, null, null);
        Assert.True(repaired.RecoveryRequired);
        repaired.RepairForRecovery(clock.GetUtcNow(), true, boot);
        now = clock.GetUtcNow();
        RemoteShutdownCommand Immediate(long revision, string? generation) => new(revision, Guid.NewGuid().ToString("D"),
            "shutdown", boot, now, now.AddMinutes(1), credential, null, generation);
        // After the repair, a command that carries no recovery generation is ignored and leaves no
        // receipt. A command that carries the current RecoveryGeneration is accepted and shows as
        // countdown at once.
        repaired.Receive(Immediate(2, null), connection, boot, credential, 15, true);
        Assert.Null(repaired.Receipt);
        var current = Immediate(3, repaired.RecoveryGeneration);
        repaired.Receive(current, connection, boot, credential, 15, true);
        Assert.Equal((current.Id, "countdown"), (repaired.Receipt!.Id, repaired.Receipt.State));
    }

    [Fact]
    public void RecoverableJournalFallsBackToItsLastGoodCopy()
    {
        var file = Path.Combine(Root(), "control.json");
        RecoverableControlJournal.Write(file, new Sample(7), writeLastGood: true);
        File.WriteAllText(file, "{damaged");
        // The main file is corrupt, so Read returns the last-good value 7 and sets recovered.
        // Without the last-good copy, Read throws instead of falling back to the default factory.
        Assert.Equal(7, RecoverableControlJournal.Read(file, () => new Sample(0), _ => { }, out var recovered, true).Value);
        Assert.True(recovered);
        File.Delete(file + ".lastgood");
        Assert.Throws<InvalidDataException>(() => RecoverableControlJournal.Read(file, () => new Sample(0), _ => { }, out _, true));
    }

    [Fact]
    public void ShutdownTicketRedeemsOnceAndOnlyForTheProcessItWasIssuedTo()
    {
        var hybrid = new HybridShutdown(new ManualClock());
        // The ticket is bound to process 41. A wrong process id or a wrong ticket is refused, the
        // right pair succeeds once only, and WaitRedeemed with a zero timeout is true because the
        // redemption has already happened.
        hybrid.Expect(Hex('a'), 41);
        Assert.False(hybrid.Redeem(Hex('a'), 42));
        Assert.False(hybrid.Redeem(Hex('b'), 41));
        Assert.True(hybrid.Redeem(Hex('a'), 41));
        Assert.False(hybrid.Redeem(Hex('a'), 41));
        Assert.True(hybrid.WaitRedeemed(Hex('a'), TimeSpan.Zero));
    }

    [Fact]
    public void BootJournalReadDuringAStorageRetryKeepsTheSavedBypass()
    {
        var root = Root();
        var clock = new ManualClock();
        var marker = new BootMarker(Hex('b'), clock.GetUtcNow(), "cold");
        var first = new BootSession(root, clock);
        first.Update(marker, 15, clock.GetUtcNow());
        first.SetBypass(true);
        BootSession resumed;
        // Holding the approved journal open with FileShare.None makes storage unavailable, so the
        // reopened session starts with StoragePending. The Update made during the lock must not
        // replace the bypass saved by the first session, and it is still in the snapshot once
        // TryResumeStorage succeeds.
        using (new FileStream(Path.Combine(root, "boot-session.json.approved"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            resumed = BootSession.OpenForRuntime(root, clock);
            Assert.True(resumed.StoragePending);
            resumed.Update(marker, 15, clock.GetUtcNow());
        }
        Assert.True(resumed.TryResumeStorage());
        resumed.Update(marker, 15, clock.GetUtcNow());
        Assert.True(resumed.Snapshot.Bypassed);
    }

    [Fact]
    public void AllowanceForecastWithoutCarryoverCountsTodaysUseAndOnlyContinuousUseAhead()
    {
        var now = new DateTimeOffset(2025, 3, 3, 9, 0, 0, TimeSpan.Zero);
        // The usage starts at 1800 s used and 1800 s left. Exhaustion lands 30 minutes from now
        // both when idle at the start and after 10 minutes of continuous use. Idle at +10 minutes
        // nothing is added, giving 1800/1800. Busy at +10 minutes, 600 s are added, giving 2400
        // used and 1200 left.
        var quota = new DailyAllowanceForecast(new UsageSnapshot(true, 60, 1800, 1800, null, "available"), now, TimeZoneInfo.Utc, "00:00", null);
        Assert.Equal(now.AddMinutes(30), quota.ExhaustionAt(now, false));
        Assert.Equal(now.AddMinutes(30), quota.ExhaustionAt(now.AddMinutes(10), true));
        var idle = quota.SnapshotAt(now.AddMinutes(10), false);
        Assert.Equal((1800L, 1800L), (idle.UsedSeconds, idle.RemainingSeconds));
        var busy = quota.SnapshotAt(now.AddMinutes(10), true);
        Assert.Equal((2400L, 1200L), (busy.UsedSeconds, busy.RemainingSeconds));
    }
}
