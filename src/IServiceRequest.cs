/*
 * Asks an implementer to set or delete one registry value; both calls return an int code.
 */
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive {
    public interface IServiceRequest {
        int RegistrySetValue(string key, string subkey, string name, object value, RegistryValueKind valueKind);
        int RegistryDeleteValue(string key, string subkey, string name);
    }
}
