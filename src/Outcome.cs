namespace DalvoVel
{
    /// <summary>
    /// Result of one update attempt.
    /// </summary>
    public enum Outcome { UpToDate, Updated, Installed, SkippedDev, Failed, NeedAdmin, NotChosen }
}
