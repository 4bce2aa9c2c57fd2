namespace Bralazo.Runtime {
    public sealed record UsageDistributionJournal(int Version, string Revision, string BootId, Bralazo.Runtime.ObservedUsageSpan[] Spans, bool PriorCommitKnown = false, bool PriorRequiresConfirmation = false);
    public sealed record RemoteExtraJournal(string Connection, Galnolio.Shared.RemoteExtraReceipt Receipt, string OwnerId = null);
    public interface IUpdateService {
        System.Threading.Tasks.Task Stop(System.Threading.CancellationToken token);
        void Configure(string runtime, bool automatic);
        System.Threading.Tasks.Task Start(System.Threading.CancellationToken token);
        System.Threading.Tasks.Task Verify(string version, System.Threading.CancellationToken token);
        void Register(string package, bool automatic);
    }
    internal enum ServerTimeConfirmation : int {
        Rejected = 0,
        VerificationRenewed = 1,
        CalendarRebased = 2,
    }
}
