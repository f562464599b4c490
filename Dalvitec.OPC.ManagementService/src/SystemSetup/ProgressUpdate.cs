namespace Dalvitec.OPC.ManagementService.SystemSetup;

/// <summary>
/// Progress of a setup: the current task of the total (1-based), its message and its progress in
/// percent (-1 when unknown).
/// </summary>
public record ProgressUpdate(int TotalTasks, int CurrentTask, string Message, float CurrentTaskProgress, bool IsReverting);
