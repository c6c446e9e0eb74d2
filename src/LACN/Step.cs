namespace LACN
{
    /// <summary>
    /// The step of a download that a ProgressArgs reports.
    /// </summary>
    public enum Step
    {
        SendRequest,
        ReceivedData,
        FillData,
        SaveData,
        AlertData
    }
}
