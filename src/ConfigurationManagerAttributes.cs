namespace EvdaRen
{
    // The project's copy of the configuration manager's attribute class; the manager reads these
    // fields by name from a setting's tags.
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public System.Action<BepInEx.Configuration.ConfigEntryBase> CustomDrawer;
    }
}
