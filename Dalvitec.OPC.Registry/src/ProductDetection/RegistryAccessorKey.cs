/*
 * Adapts a single RegistryKey to IRegistryAccessorKey by forwarding each call to it unchanged, so
 * results, default values and exceptions are those of RegistryKey. Subkeys opened through it are
 * wrapped in new instances, which builds a tree of wrappers that each own their own key. A wrapper
 * and the key it holds are released together through Dispose.
 */
using System.Security.AccessControl;
using Dalvitec.OPC.Registry.Contracts;
using Microsoft.Win32;

namespace Dalvitec.OPC.ProductDetection;

public class RegistryAccessorKey : IRegistryAccessorKey
{
    /// <summary>
    /// The wrapped key is used for every call and is never replaced.
    /// </summary>
    private readonly RegistryKey key;

    /// <summary>
    /// Takes ownership of the key: it is stored without a null check and disposed when this wrapper
    /// is disposed.
    /// </summary>
    public RegistryAccessorKey(RegistryKey key)
    {
        this.key = key;
    }

    public string Name => key.Name;

    public void Dispose()
    {
        key.Dispose();
    }

    /// <summary>
    /// Opens the subkey read-only. A null from RegistryKey, as for a missing subkey, is passed on
    /// as null rather than wrapped, so callers can test for absence.
    /// </summary>
    public IRegistryAccessorKey? OpenSubKey(string name)
    {
        var subKey = key.OpenSubKey(name);
        return subKey == null ? null : new RegistryAccessorKey(subKey);
    }

    /// <summary>
    /// With writable set to true, the returned subkey can later accept SetValue and DeleteValue
    /// calls.
    /// </summary>
    public IRegistryAccessorKey? OpenSubKey(string name, bool writable)
    {
        var subKey = key.OpenSubKey(name, writable);
        return subKey == null ? null : new RegistryAccessorKey(subKey);
    }

    public IRegistryAccessorKey? OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck)
    {
        var subKey = key.OpenSubKey(name, permissionCheck);
        return subKey == null ? null : new RegistryAccessorKey(subKey);
    }

    public IRegistryAccessorKey? OpenSubKey(string name, RegistryRights registryRights)
    {
        var subKey = key.OpenSubKey(name, registryRights);
        return subKey == null ? null : new RegistryAccessorKey(subKey);
    }

    public IRegistryAccessorKey? OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryRights registryRights)
    {
        var subKey = key.OpenSubKey(name, permissionCheck, registryRights);
        return subKey == null ? null : new RegistryAccessorKey(subKey);
    }

    /// <summary>
    /// Forwards to RegistryKey.DeleteSubKey, which raises an error when the subkey is missing; the
    /// next overload can suppress that error.
    /// </summary>
    public void DeleteSubKey(string subkey)
    {
        key.DeleteSubKey(subkey);
    }

    public void DeleteSubKey(string subkey, bool throwOnMissingSubKey)
    {
        key.DeleteSubKey(subkey, throwOnMissingSubKey);
    }

    public void DeleteValue(string name)
    {
        key.DeleteValue(name);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        key.DeleteValue(name, throwOnMissingValue);
    }

    public string?[] GetSubKeyNames()
    {
        return key.GetSubKeyNames();
    }

    /// <summary>
    /// Returns null when the value is absent; the overloads below let the caller choose a default
    /// instead.
    /// </summary>
    public object? GetValue(string name)
    {
        return key.GetValue(name);
    }

    public object? GetValue(string name, object defaultValue)
    {
        return key.GetValue(name, defaultValue);
    }

    public object? GetValue(string name, object defaultValue, RegistryValueOptions options)
    {
        return key.GetValue(name, defaultValue, options);
    }

    public string?[] GetValueNames()
    {
        return key.GetValueNames();
    }

    public RegistryValueKind GetValueKind(string name)
    {
        return key.GetValueKind(name);
    }

    /// <summary>
    /// RegistryKey infers the value kind from the object's type; use the next overload to set the
    /// kind explicitly.
    /// </summary>
    public void SetValue(string name, object value)
    {
        key.SetValue(name, value);
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        key.SetValue(name, value, valueKind);
    }

    /// <summary>
    /// Writes pending changes of this key to disk.
    /// </summary>
    public void Flush()
    {
        key.Flush();
    }

    /// <summary>
    /// Unlike DeleteSubKey, this removes the subkey together with all of its descendants.
    /// </summary>
    public void DeleteSubKeyTree(string subkey)
    {
        key.DeleteSubKeyTree(subkey);
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        key.DeleteSubKeyTree(subkey, throwOnMissingSubKey);
    }
}
