// Stand-in for the ConfigurationManagerAttributes class shipped with Jotunn (global namespace):
// tags a config entry; IsAdminOnly marks it as set by the server's admins.
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}
