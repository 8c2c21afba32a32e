/*
 * Maps a proxy access result to one of three local HTML page files, and checks that those files
 * exist and can be read. The proxy first resolves a result to a page kind, then resolves the kind
 * to a file path.
 */
using System;
using System.IO;
using WebBlocker.Persistence;

namespace WebBlocker.Filtering
{
    internal enum BlockPageKind { Blocked, Timeout, Violation }

    internal sealed class BlockPageCatalog
    {
        public BlockPageCatalog(string blockedPath, string timeoutPath, string violationPath)
        {
            if (string.IsNullOrWhiteSpace(blockedPath)) throw new ArgumentException("Blocked page path is required.", "blockedPath");
            if (string.IsNullOrWhiteSpace(timeoutPath)) throw new ArgumentException("Timeout page path is required.", "timeoutPath");
            if (string.IsNullOrWhiteSpace(violationPath)) throw new ArgumentException("Violation page path is required.", "violationPath");
            BlockedPath = blockedPath;
            TimeoutPath = timeoutPath;
            ViolationPath = violationPath;
        }

        public string BlockedPath { get; private set; }

        public string TimeoutPath { get; private set; }

        public string ViolationPath { get; private set; }

        /// <summary>
        /// TimedAccess goes to the timeout page and ViolationMode to the violation page; every
        /// other result, including CategoryBlocked and Blocked, falls back to the blocked page.
        /// </summary>
        public BlockPageKind Resolve(ProxyAccessResult result)
        {
            if (result == ProxyAccessResult.TimedAccess) return BlockPageKind.Timeout;
            if (result == ProxyAccessResult.ViolationMode) return BlockPageKind.Violation;
            return BlockPageKind.Blocked;
        }

        public string GetPath(BlockPageKind kind)
        {
            if (kind == BlockPageKind.Timeout) return TimeoutPath;
            if (kind == BlockPageKind.Violation) return ViolationPath;
            return BlockedPath;
        }

        public void Validate()
        {
            Validate(BlockedPath);
            Validate(TimeoutPath);
            Validate(ViolationPath);
        }

        /// <summary>
        /// Reading the whole file brings permission or I/O errors to light at validation time
        /// rather than on the first blocked request.
        /// </summary>
        private static void Validate(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("A local filtering page is required.", path);
            File.ReadAllBytes(path);
        }
    }
}
