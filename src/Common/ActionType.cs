namespace BelsaRen.Common
{
    /// <summary>
    /// What the main window's action button does, kept in its Tag.
    /// </summary>
    public enum ActionType
    {
        Launch,
        RetryDownload,
        PackLogs
    }
}
