namespace LACN
{
    /// <summary>
    /// The channel a 59-bis report leaves by.
    /// </summary>
    public enum SendModeType
    {
        WebService,
        X1V1,
        File
    }
}
