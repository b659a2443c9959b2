/*
 * Holds the GUIDs for this package, its command set, the Git package's command set and a
 * repository-open UI context. Each is kept both as a Guid and as its string form.
 */
using System;

namespace CopyBranchName
{
    internal sealed class PackageGuids
    {
        /// <summary>
        /// These fields can use string constants declared below them because constants are
        /// compile-time values, so field order does not matter here.
        /// </summary>
        public static Guid CopyBranchName = new Guid(CopyBranchNameString);
        public static Guid CopyBranchNameCmdSet = new Guid(CopyBranchNameCmdSetString);
        public static Guid GitPackageCmdSet = new Guid(GitPackageCmdSetString);
        public static Guid UICONTEXT_RepositoryOpen = new Guid(UICONTEXT_RepositoryOpenString);
        public const string CopyBranchNameString = "fd86fbd7-d932-4a69-812a-4b2084f3f754";
        public const string CopyBranchNameCmdSetString = "1c83ad06-4056-49e5-b37e-da2b99968444";
        public const string GitPackageCmdSetString = "57735d06-c920-4415-a2e0-7d6e6fbdfa99";
        public const string UICONTEXT_RepositoryOpenString = "d8cdd15a-d1f0-4ad5-b0f4-2de654546d5b";
    }
}
