namespace NordeVan
{
    /// <summary>How an update run ended when it did not throw.</summary>
    internal enum Outcome
    {
        Done,
        Offline,
        // A new launcher has been started and this one must close.
        Restarting,
    }
}
