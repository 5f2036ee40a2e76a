/*
 * Maps web-style paths that are relative to a vault onto IEdmVault8 folders. GetLocalVaultPath
 * builds a full local path under the vault's root folder path, GetFolder resolves that path to an
 * IEdmFolder5, and GetFolderId returns that folder's ID. An empty path stands for the root folder,
 * and a folder that cannot be found raises a PDMException with a localized message.
 */
using System;
using System.IO;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using EPDMCompanionMVC.Localization;

namespace EPDMCompanionMVC.Extensions
{
    public static class VaultExtensions
    {
        internal static int GetFolderId(this IEdmVault8 vault, string path)
        {
            return GetFolder(vault, path).ID;
        }

        internal static IEdmFolder5 GetFolder(this IEdmVault8 vault, string path)
        {
            // Null or empty means the vault root, returned directly without a path lookup.
            if (string.IsNullOrEmpty(path)) { return vault.RootFolder; }

            string vaultPath = GetLocalVaultPath(vault, path);
            IEdmFolder5 returnFolder = vault.GetFolderFromPath(vaultPath);
            if (returnFolder == null)
            {
                // The folder lookup returning null is turned into an application exception, so
                // GetFolderId never reads ID from null.
                throw new PDMException(LocalizationManager.GetLocalizedString("Errors.VaultFolderNotFound"));
            }

            return returnFolder;
        }

        internal static string GetLocalVaultPath(this IEdmVault8 vault, string parentPath)
        {
            // With no vault, the path is returned unchanged and no root is prefixed.
            if (vault == null) { return parentPath; }
            if (string.IsNullOrEmpty(parentPath))
            {
                // Even the bare root has forward slashes normalized to backslashes.
                return vault.RootFolderPath.Replace('/', '\\');
            }
            // The leading backslash is trimmed because Path.Combine discards the first argument
            // when the second is rooted. For example, root "C:\Vaults\V" and "/a/b" give
            // "C:\Vaults\V\a\b" instead of "\a\b".
            return Path.Combine(vault.RootFolderPath, parentPath.Replace('/', '\\').TrimStart('\\'));
        }
    }
}
