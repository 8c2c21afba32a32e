/*
 * Holds absolute paths to the static HTML pages shown for blocked, timed-out and rule-breaking
 * requests, maps an access result to one of them, and can check that the files exist and can be
 * read. Paths are fixed at construction. The violation page is optional, and when it is absent
 * both Resolve and GetPath fall back to the block page. Existence is checked only by Validate, not by the
 * constructor, so a catalog can be built first and verified later to fail early.
 */
using System;
using System.IO;
using WebBlocker.Persistence;

namespace WebBlocker.Filtering
{
    public sealed partial class BlockPageCatalog
    {
        public const string BlockFileName = "block.html";
        public const string TimeoutFileName = "timeout.html";
        public const string ViolationFileName = "violation.html";

        public BlockPageCatalog(string blockPagePath, string timeoutPagePath, string violationPagePath)
        {
            if (string.IsNullOrWhiteSpace(blockPagePath)) { throw new ArgumentException("A block page path is required.", "blockPagePath"); }
            if (string.IsNullOrWhiteSpace(timeoutPagePath)) { throw new ArgumentException("A timeout page path is required.", "timeoutPagePath"); }

            // GetFullPath resolves relative paths against the current directory at construction,
            // so later changes to that directory do not move the pages.
            BlockPagePath = Path.GetFullPath(blockPagePath);
            TimeoutPagePath = Path.GetFullPath(timeoutPagePath);
            // A blank violation path is stored as null, which is the single marker for "no
            // violation page" used by Validate, Resolve and GetPath.
            ViolationPagePath = string.IsNullOrWhiteSpace(violationPagePath) ? null : Path.GetFullPath(violationPagePath);
        }

        public string BlockPagePath { get; private set; }
        public string TimeoutPagePath { get; private set; }
        public string ViolationPagePath { get; private set; }

        /// <summary>
        /// All three pages sit in one directory, so the violation path is never blank here and
        /// Validate will require violation.html.
        /// </summary>
        public static BlockPageCatalog CreateDefault(string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(baseDirectory)) { throw new ArgumentException("A base directory is required.", "baseDirectory"); }
            return new BlockPageCatalog(
                Path.Combine(baseDirectory, BlockFileName),
                Path.Combine(baseDirectory, TimeoutFileName),
                Path.Combine(baseDirectory, ViolationFileName));
        }

        public void Validate()
        {
            EnsureExists(BlockPagePath, "block");
            EnsureExists(TimeoutPagePath, "timeout");
            if (ViolationPagePath != null) { EnsureExists(ViolationPagePath, "violation"); }
        }

        public BlockPageKind Resolve(ProxyAccessResult result)
        {
            switch (result)
            {
                // Without a violation page a time-limit block is shown the ordinary block page.
                case ProxyAccessResult.BlockedByTimeLimit: return ViolationPagePath != null ? BlockPageKind.Violation : BlockPageKind.Block;
                case ProxyAccessResult.BlockedByPolicy:
                case ProxyAccessResult.BlockedByCategory: return BlockPageKind.Block;
                // Any other result yields None, meaning no page; GetPath throws for None, so
                // callers check for it first.
                default: return BlockPageKind.None;
            }
        }

        public string GetPath(BlockPageKind kind)
        {
            switch (kind)
            {
                case BlockPageKind.Timeout: return TimeoutPagePath;
                // Repeats Resolve's fallback so a Violation kind obtained elsewhere still maps to
                // an existing path.
                case BlockPageKind.Violation: return ViolationPagePath ?? BlockPagePath;
                case BlockPageKind.Block: return BlockPagePath;
                default: throw new ArgumentOutOfRangeException("kind");
            }
        }

        private static void EnsureExists(string path, string description)
        {
            if (!File.Exists(path)) { throw new FileNotFoundException("The bundled " + description + " page is missing. Expected a static HTML file at: " + path, path); }
            // Reading the whole file brings permission or I/O errors to light at validation time
            // rather than on the first blocked request.
            File.ReadAllBytes(path);
        }
    }
}
