namespace NordeVan
{
    /// <summary>Where an update run stands; MainForm shows it ten times a second.</summary>
    internal enum Phase
    {
        Idle,
        Manifest,
        SelfUpdate,
        Scan,
        WaitGame,
        Download,
        Done,
        Offline,
        Error,
    }
}
