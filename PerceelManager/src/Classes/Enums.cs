namespace PerceelManager2009.Classes
{
    public enum Source
    {
        PC,
        USB
    }

    /// <summary>
    /// Order of the sort combo in frmSetup
    /// </summary>
    public enum SortMode
    {
        Name,
        Path,
        Date
    }

    /// <summary>
    /// Order of the export combo in frmSetup
    /// </summary>
    public enum ExportMode
    {
        SBGuidanceKml,
        ObroRixKml = SBGuidanceKml,
        ShapefilePolylines,
        ShapefilePoints,
        ShapefilePolygon,
        TrimbleFmX,
        RavenGFF,
        RavenEnvisio
    }

    /// <summary>
    /// Order of the import combo in frmSetup
    /// </summary>
    public enum ImportMode
    {
        SBGuidanceKml,
        ObroRixKml = SBGuidanceKml,
        ShapefileBoundary,
        TrimbleBoundary,
        TrimbleSwaths,
        AmazoneBoundary,
        JohnDeereGS2GS3,
        IsoXmlBoundary,
        GuidanceLines,
        RavenIniFile,
        RavenABFile,
        FendtVarioGuide,
        BundesKataster,
        MiniGIS,
        KWS
    }

    public enum ProcessAction
    {
        Copy,
        Delete
    }

    public enum ImportOption
    {
        Overwrite,
        Copy,
        Abort
    }

    public enum TerminalWidth
    {
    }

    public enum DropboxStatus
    {
        /// <summary>
        /// This is the default value, and Start resets previousStatus to it.
        /// </summary>
        NotRunning,
        NotInDropbox,
        UpToDate,
        Synchronizing,
        SyncProblem
    }

    public delegate void DropboxStatusChangedEventHandler(DropboxStatus status);
}
