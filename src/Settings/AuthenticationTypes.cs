/*
 * Lists the two authentication modes, whose numeric values are what the settings XML stores.
 */
namespace CEConnectorKC.Settings
{
    public enum AuthenticationTypes
    {
        Windows = 0,
        Kofax = 1,
    }
}
