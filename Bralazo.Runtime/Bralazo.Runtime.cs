namespace Bralazo.Runtime {
    /// <summary>
    /// The two prior flags default to false when omitted, and record equality compares the Spans
    /// array by reference rather than by its contents.
    /// </summary>
    public sealed record UsageDistributionJournal(int Version, string Revision, string BootId, ObservedUsageSpan[] Spans, bool PriorCommitKnown = false, bool PriorRequiresConfirmation = false);
    /// <summary>
    /// OwnerId is null unless the caller passes one.
    /// </summary>
    public sealed record RemoteExtraJournal(string Connection, Galnolio.Shared.RemoteExtraReceipt Receipt, string OwnerId = null);
    public interface IUpdateService {
        Task Stop(CancellationToken token);
        void Configure(string runtime, bool automatic);
        Task Start(CancellationToken token);
        Task Verify(string version, CancellationToken token);
        void Register(string package, bool automatic);
    }
    /// <summary>
    /// Rejected has the value zero, so a default or uninitialized value of this enum reads as
    /// Rejected.
    /// </summary>
    internal enum ServerTimeConfirmation {
        Rejected = 0,
        VerificationRenewed = 1,
        CalendarRebased = 2,
    }
}
