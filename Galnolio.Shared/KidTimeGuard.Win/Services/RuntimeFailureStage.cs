/*
 * Names the runtime stage where a failure occurred. The base members come first, and the later
 * names are aliases equal to one of them. For example, Identity and Startup both equal
 * RuntimeInitialize, so the code cannot tell them apart.
 */
using System.Diagnostics.CodeAnalysis;
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.Services;

/// <summary>
/// The base members number 0 through 16 in declared order, from PipeRun through PipeDisconnect.
/// </summary>
public enum RuntimeFailureStage { PipeRun, ClockTimezoneRefresh, ClockTick, ClockWait, RuntimeReady, RuntimeUpdaterCreate, SyncBegin, SyncWait, SyncLoop, RuntimeLoopJoin, RuntimeUpdaterFinish, RuntimeCleanExit, RuntimeInitialize, PipeAccept, PipeRequest, PipeDrain, PipeDisconnect,
    Identity = RuntimeInitialize, Startup = RuntimeInitialize, Activation = RuntimeReady, UpdateWorker = RuntimeUpdaterCreate, Update = RuntimeUpdaterFinish, CleanExit = RuntimeCleanExit,
    Pipe = PipeRun, PipeCreate = PipeRun, PipeConnect = PipeAccept, PipeHandle = PipeRequest,
    Synchronization = SyncLoop, Policy = SyncBegin, Clock = SyncWait, TimeZone = ClockTimezoneRefresh, Tick = ClockTick, Timer = ClockWait }
