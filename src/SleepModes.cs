namespace LostCamps
{
    /// <summary>Bound as a config value, so these names are what players type in the config file.</summary>
    public enum SleepTextMode { StoicQuotes, VanillaDream, Both, None }

    /// <summary>Bound as a config value: whether a painting shows whole or fills the screen.</summary>
    public enum SleepArtFit { Fit, Cover }
}
