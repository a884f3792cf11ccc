/*
 * Stand-in for the attribute class that the configuration manager reads from an entry's tags.
 * Only the members the plug-in sets: IsAdminOnly directly, Order by name through reflection.
 */
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public int? Order;
}
