/*
 * Describes a registry key whose members mirror Microsoft.Win32.RegistryKey, so code can open,
 * read, write and delete keys and values through an abstraction that can be replaced. Keys
 * returned by OpenSubKey are themselves disposable keys, and the caller owns them.
 */
using System;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace Dalvitec.OPC.Registry.Contracts;

public interface IRegistryAccessorKey : IDisposable
{
    string? Name { get; }
    /// <summary>
    /// A null result means the subkey could not be opened, so callers must check for null before
    /// using it.
    /// </summary>
    IRegistryAccessorKey? OpenSubKey(string name);
    IRegistryAccessorKey? OpenSubKey(string name, bool writable);
    IRegistryAccessorKey? OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck);
    IRegistryAccessorKey? OpenSubKey(string name, RegistryRights registryRights);

    IRegistryAccessorKey? OpenSubKey(
        string name,
        RegistryKeyPermissionCheck permissionCheck,
        RegistryRights registryRights);

    void DeleteSubKey(string subkey);
    /// <summary>
    /// The flag decides whether a missing subkey raises an error or is ignored.
    /// </summary>
    void DeleteSubKey(string subkey, bool throwOnMissingSubKey);
    void DeleteValue(string name);
    void DeleteValue(string name, bool throwOnMissingValue);
    string?[]? GetSubKeyNames();
    object? GetValue(string name);
    object? GetValue(string name, object defaultValue);
    object? GetValue(string name, object defaultValue, RegistryValueOptions options);
    RegistryValueKind GetValueKind(string name);
    string?[]? GetValueNames();
    void SetValue(string name, object value);
    void SetValue(string name, object value, RegistryValueKind valueKind);
    void Flush();
    void DeleteSubKeyTree(string subkey);
    void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey);
}
