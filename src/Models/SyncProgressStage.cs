/*
 * Enums naming sync progress stages, sync actions and the sync indicator's idle, syncing or error
 * state.
 */
namespace Core.Desktop.Models;

public enum SyncProgressStage
{
    Pending,
    Started,
    Completed,
    Skipped,
    Failed
}

public enum SyncAction
{
    Upload,
    Download,
    Conflict,
    Skip,
    Error
}

public enum SyncIndicatorState
{
    Idle,
    Syncing,
    Error
}
