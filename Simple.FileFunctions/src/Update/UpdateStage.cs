namespace Simple.FileFunctions.Update
{
    /// <summary>The steps of <see cref="UpdateApplier.Apply"/>, in the order they run.</summary>
    public enum UpdateStage
    {
        Extracting,
        BackingUp,
        Swapping,
        Registering,
        RollingBack,
        Done
    }

    /// <summary>Reports a step of an update; <paramref name="percent"/> is -1 when the step has no measure.</summary>
    public delegate void UpdateProgressHandler(UpdateStage stage, string message, int percent);

    /// <summary>
    /// Reports a download's progress: bytes written, the size expected (0 when unknown) and the percent done (-1 when
    /// there is no total).</summary>
    public delegate void DownloadProgressHandler(long written, long expected, int percent);
}
