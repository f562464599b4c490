/*
 * Hyper-V machine states with explicit values from 1 to 29, each critical variant listed after the
 * normal states.
 */
namespace Dalvitec.OPC.Appliance.HyperV;

public enum HyperVMachineState
{
    /// <summary>
    /// No member has value 0, so default(HyperVMachineState) matches no named state.
    /// </summary>
    Other = 1,
    Running = 2,
    Off = 3,
    Stopping = 4,
    Saved = 5,
    Paused = 6,
    Starting = 7,
    Reset = 8,
    Saving = 9,
    Pausing = 10,
    Resuming = 11,
    FastSaved = 12,
    FastSaving = 13,
    ForceShutdown = 14,
    ForceReboot = 15,
    Hibernated = 16,
    ComponentServicing = 17,
    RunningCritical = 18,
    OffCritical = 19,
    StoppingCritical = 20,
    SavedCritical = 21,
    PausedCritical = 22,
    StartingCritical = 23,
    ResetCritical = 24,
    SavingCritical = 25,
    PausingCritical = 26,
    ResumingCritical = 27,
    FastSavedCritical = 28,
    FastSavingCritical = 29
}
