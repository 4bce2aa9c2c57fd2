using System.Diagnostics.CodeAnalysis;
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.Services;

public enum RuntimeFailureStage { PipeRun, ClockTimezoneRefresh, ClockTick, ClockWait, RuntimeReady, RuntimeUpdaterCreate, SyncBegin, SyncWait, SyncLoop, RuntimeLoopJoin, RuntimeUpdaterFinish, RuntimeCleanExit, RuntimeInitialize, PipeAccept, PipeRequest, PipeDrain, PipeDisconnect }
