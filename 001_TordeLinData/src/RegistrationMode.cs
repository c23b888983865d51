/*
 * Defines three registration modes; Free, being first, is the zero default.
 */
namespace TordeLin.Data
{
    public enum RegistrationMode
    {
        Free,
        Trial,
        DoNotRegister
    }
}
