namespace Simple.ControlLibrary
{
    /// <summary>What the Cloud OCR settings dialog sets: the job's cloud OCR engine, or the text engine an AI step reads with.</summary>
    public enum CloudOcrDialogRole
    {
        CloudOcrEngine,
        TextEngine
    }
}
