using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Util.Browser
{
    /// <summary>
    /// The user's web credentials, which Windows 8 and later keep in the Windows vault and hand
    /// out through vaultcli.dll: every vault is opened, and each item gives the site (resource),
    /// the user name (identity) and, through VaultGetItem, the password (authenticator).
    /// </summary>
    public class WebCredentialManager : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct VaultItem
        {
            public Guid SchemaId;
            public IntPtr FriendlyName;
            public IntPtr Resource;
            public IntPtr Identity;
            public IntPtr Authenticator;
            public IntPtr PackageSid;
            public long LastModified;
            public int Flags;
            public int PropertiesCount;
            public IntPtr Properties;
        }

        /// <summary>An item element: its schema id and kind, then the value (a string pointer here).</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct VaultElement
        {
            public int SchemaElementId;
            public int Unknown1;
            public int Type;
            public int Unknown2;
            public IntPtr Value;
        }

        [DllImport("vaultcli.dll")]
        private static extern int VaultEnumerateVaults(int flags, out int count, out IntPtr vaultGuids);

        [DllImport("vaultcli.dll")]
        private static extern int VaultOpenVault(ref Guid vaultGuid, int flags, out IntPtr vault);

        [DllImport("vaultcli.dll")]
        private static extern int VaultCloseVault(ref IntPtr vault);

        [DllImport("vaultcli.dll")]
        private static extern int VaultEnumerateItems(IntPtr vault, int flags, out int count, out IntPtr items);

        [DllImport("vaultcli.dll")]
        private static extern int VaultGetItem(IntPtr vault, ref Guid schemaId, IntPtr resource, IntPtr identity, IntPtr packageSid,
            IntPtr window, int flags, out IntPtr item);

        [DllImport("vaultcli.dll")]
        private static extern int VaultRemoveItem(IntPtr vault, IntPtr item);

        [DllImport("vaultcli.dll")]
        private static extern int VaultFree(IntPtr memory);

        private Func<Login, bool> _loginFound;

        public void SetEvent(Func<Login, bool> loginFound)
        {
            _loginFound = loginFound;
        }

        private static string Text(IntPtr element)
        {
            return element == IntPtr.Zero ? null : Marshal.PtrToStringUni(Marshal.PtrToStructure<VaultElement>(element).Value);
        }

        /// <summary>
        /// Calls visit with each vault and the address and content of each of its items, until it
        /// answers false; false then.
        /// </summary>
        private static bool ForEachItem(Func<IntPtr, IntPtr, VaultItem, bool> visit)
        {
            if (VaultEnumerateVaults(0, out var vaultCount, out var guids) != 0)
                return true;
            try
            {
                for (var v = 0; v < vaultCount; v++)
                {
                    var guid = Marshal.PtrToStructure<Guid>(guids + v * Marshal.SizeOf<Guid>());
                    if (VaultOpenVault(ref guid, 0, out var vault) != 0)
                        continue;
                    try
                    {
                        if (VaultEnumerateItems(vault, 512, out var itemCount, out var items) != 0)
                            continue;
                        try
                        {
                            for (var i = 0; i < itemCount; i++)
                            {
                                var address = items + i * Marshal.SizeOf<VaultItem>();
                                if (!visit(vault, address, Marshal.PtrToStructure<VaultItem>(address)))
                                    return false;
                            }
                        }
                        finally
                        {
                            VaultFree(items);
                        }
                    }
                    finally
                    {
                        VaultCloseVault(ref vault);
                    }
                }
            }
            finally
            {
                VaultFree(guids);
            }
            return true;
        }

        public bool GetWebCredentialsWin8(out List<Login> logins, CancellationTokenSource cts)
        {
            var found = new List<Login>();
            var result = ForEachItem((vault, address, item) =>
            {
                if (cts != null && cts.IsCancellationRequested)
                    return false;
                string password = null;
                var schema = item.SchemaId;
                if (VaultGetItem(vault, ref schema, item.Resource, item.Identity, item.PackageSid, IntPtr.Zero, 0, out var full) == 0)
                {
                    password = Text(Marshal.PtrToStructure<VaultItem>(full).Authenticator);
                    VaultFree(full);
                }
                var login = new Login(Text(item.Resource), Text(item.Identity), password);
                found.Add(login);
                return _loginFound == null || _loginFound(login);
            });
            logins = found;
            return result;
        }

        public int GetWebCredentialsCount()
        {
            var count = 0;
            ForEachItem((vault, address, item) =>
            {
                count++;
                return true;
            });
            return count;
        }

        /// <summary>Removes the credential of that site and user, or with all set every one.</summary>
        public void RemoveWebCredential(string url, string userName, CancellationTokenSource cts, bool all)
        {
            ForEachItem((vault, address, item) =>
            {
                if (cts != null && cts.IsCancellationRequested)
                    return false;
                if (all || Text(item.Resource) == url && Text(item.Identity) == userName)
                    VaultRemoveItem(vault, address);
                return true;
            });
        }

        public void Dispose()
        {
        }
    }
}
