namespace lanroDor
{
    /// <summary>
    /// The steps of an update, in the order CheckAndDoUpdate runs them; zCount marks the end.
    /// </summary>
    public enum UpdateStep
    {
        CheckAMP,
        CheckForUpdates,
        StopServer,
        CreateRestorePoint,
        DownloadUpdates,
        ApplyUpdaterUpdate,
        ApplyUpdates,
        CheckForAdditionalUpdates,
        InstallWorkflowServices,
        StartServer,
        StartServerWizard,
        zCount
    }
}
