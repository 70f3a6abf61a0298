/*
 * Extracts a zip into a folder one entry at a time and reports how it went. It stops with
 * TOO_LARGE once summed uncompressed sizes pass 500 MB, or with SLIP when an entry would resolve
 * outside the target folder, leaving files already written for the caller to remove. A file that
 * fails to extract is logged and skipped, and the result is then PARTIAL instead of SUCCESS.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace texturepack_loader
{
    internal class SafeZip
    {
        internal enum Code
        {
            PARTIAL,
            SLIP,
            SUCCESS,
            TOO_LARGE
        }
        internal static SafeZip.Code Extract(string zipPath, string toDirectory)
        {
            long size = 0;
            bool fileExtractionFailure = false;

            // Ensure toDirectory is a normalized path
            string fullToDirectory = Path.GetFullPath(toDirectory);

            // Add trailing separator to ensure proper prefix check
            if (!fullToDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullToDirectory += Path.DirectorySeparatorChar;

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // The running total of uncompressed lengths is checked before the entry is
                    // written, so the entry that crosses 524288000 bytes is never extracted.
                    size += entry.Length;
                    if (size > 524288000)
                    {
                        Plugin.logger.LogError($"[Rejected] Size of zip file during extraction exceeded 500MB. {zipPath} I: {entry.FullName}.");
                        return SafeZip.Code.TOO_LARGE;
                    }
                    string resolvedPath = Path.GetFullPath(Path.Combine(fullToDirectory, entry.FullName));

                    // Example: an entry named ../x.png resolves beside the target folder rather
                    // than inside it and fails this prefix check.
                    if (!resolvedPath.StartsWith(fullToDirectory))
                    {
                        Plugin.logger.LogWarning($"[Rejected] Potential path traversal attack in {zipPath} I: {entry.FullName}.");
                        return SafeZip.Code.SLIP;
                    }

                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        // directory
                        Directory.CreateDirectory(resolvedPath);
                    }
                    else{
                        Directory.CreateDirectory(Path.GetDirectoryName(resolvedPath));
                        try
                        {
                            // With overwrite off, a file already present, or repeated within the
                            // zip, throws here and turns the result into PARTIAL.
                            entry.ExtractToFile(resolvedPath, overwrite: false);
                        }catch (Exception ex)
                        {
                            Plugin.logger.LogError(ex);
                            fileExtractionFailure = true;
                        }
                    }
                }
            }
            if (!fileExtractionFailure)
            {
                return SafeZip.Code.SUCCESS;
            }
            else
            {
                return SafeZip.Code.PARTIAL;
            }
        }
    }
}
