using System;
using System.IO;
using System.Linq;

namespace CopyBranchName
{
    internal sealed class GitHead
    {
        public GitHead(string workTreeRoot, GitHeadKind kind, string value, bool isRebasing = false)
        {
            WorkTreeRoot = workTreeRoot;
            Kind = kind;
            Value = value;
            IsRebasing = isRebasing;
        }

        public string WorkTreeRoot { get; }
        public GitHeadKind Kind { get; }

        /// <summary>Branch name for <see cref="GitHeadKind.Branch" />, full commit id for <see cref="GitHeadKind.Detached" />.</summary>
        public string Value { get; }
        public bool IsRebasing { get; }
    }

    internal static class GitHeadReader
    {
        private const string SymbolicRefPrefix = "ref:";
        private const string GitDirPrefix = "gitdir:";
        private const string BranchRefPrefix = "refs/heads/";

        /// <summary>
        /// Symbolic ref found in HEAD of a repository using the reftable backend, where the real branch
        /// name is kept in the reftable stack rather than in HEAD. It is not reported as a branch.
        /// </summary>
        private const string ReftablePlaceholder = BranchRefPrefix + ".invalid";

        /// <summary>
        /// Reads the current branch from the nearest enclosing Git repository of the given path, walking up
        /// the directory tree until a ".git" folder or file is found. Returns null when the path
        /// is neither a repository work tree nor (part of) one.
        /// </summary>
        public static GitHead TryRead(string path)
        {
            // Path.GetDirectoryName returns null at the root, which ends the walk.
            for (var directory = GetStartDirectory(path); directory != null; directory = Path.GetDirectoryName(directory))
            {
                var dotGitPath = Path.Combine(directory, ".git");

                if (Directory.Exists(dotGitPath))
                {
                    return ReadHead(directory, dotGitPath);
                }

                if (File.Exists(dotGitPath))
                {
                    // Submodules and worktrees use a ".git" text file holding a "gitdir:" pointer
                    // instead of a ".git" folder.
                    var gitDir = ResolveGitFile(dotGitPath, directory);

                    // A ".git" file that cannot be resolved still ends the search with Unknown,
                    // rather than continuing to an outer repository.
                    return gitDir == null
                        ? new GitHead(directory, GitHeadKind.Unknown, null)
                        : ReadHead(directory, gitDir);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the directory to start searching from: the path itself when it is an existing directory,
        /// otherwise its parent directory. Empty, relative and invalid paths yield null.
        /// </summary>
        private static string GetStartDirectory(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                {
                    return null;
                }

                var full = Path.GetFullPath(path);

                if (!Directory.Exists(full))
                {
                    return Path.GetDirectoryName(full);
                }

                var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // Keep the root separator of drive and UNC roots, e.g. "C:\" and "\\server\share\".
                return trimmed.Length >= Path.GetPathRoot(full).Length ? trimmed : full;
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static GitHead ReadHead(string workTreeRoot, string gitDir)
        {
            var headContent = ReadFirstLine(Path.Combine(gitDir, "HEAD"));

            if (headContent == null)
            {
                return new GitHead(workTreeRoot, GitHeadKind.Unknown, null);
            }

            if (headContent.StartsWith(SymbolicRefPrefix, StringComparison.Ordinal))
            {
                var refName = headContent.Substring(SymbolicRefPrefix.Length).Trim();
                // The reftable placeholder and any ref outside "refs/heads/" become Unknown,
                // keeping the ref name as the value.
                var branchName = refName != ReftablePlaceholder ? TryGetBranchName(refName) : null;

                return branchName != null
                    ? new GitHead(workTreeRoot, GitHeadKind.Branch, branchName)
                    : new GitHead(workTreeRoot, GitHeadKind.Unknown, refName);
            }

            // Values that are neither a symbolic ref nor an object id fall through to Unknown.
            if (IsObjectId(headContent))
            {
                // HEAD is detached during a rebase; the branch being rebased is then kept in
                // "rebase-merge/head-name" or "rebase-apply/head-name".
                var rebaseBranch =
                    TryGetBranchName(ReadFirstLine(Path.Combine(gitDir, "rebase-merge", "head-name"))) ??
                    TryGetBranchName(ReadFirstLine(Path.Combine(gitDir, "rebase-apply", "head-name")));

                // During a rebase the branch being rebased is reported, flagged so the status text
                // can mention the rebase.
                return rebaseBranch != null
                    ? new GitHead(workTreeRoot, GitHeadKind.Branch, rebaseBranch, isRebasing: true)
                    : new GitHead(workTreeRoot, GitHeadKind.Detached, headContent);
            }

            return new GitHead(workTreeRoot, GitHeadKind.Unknown, headContent);
        }

        private static string ResolveGitFile(string dotGitFile, string workTreeRoot)
        {
            var content = ReadFirstLine(dotGitFile);

            if (content == null || !content.StartsWith(GitDirPrefix, StringComparison.Ordinal))
            {
                return null;
            }

            try
            {
                // A relative "gitdir:" path is resolved against the work tree root; an absolute
                // one replaces it in Path.Combine.
                var resolved = Path.GetFullPath(Path.Combine(workTreeRoot, content.Substring(GitDirPrefix.Length).Trim()));
                return Directory.Exists(resolved) ? resolved : null;
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is IOException)
            {
                return null;
            }
        }

        private static string TryGetBranchName(string refName)
        {
            // "refs/heads/" alone is rejected so a branch name is never empty.
            return refName != null && refName.StartsWith(BranchRefPrefix, StringComparison.Ordinal) && refName.Length > BranchRefPrefix.Length
                ? refName.Substring(BranchRefPrefix.Length)
                : null;
        }

        private static bool IsObjectId(string value)
        {
            // 40 characters for SHA-1 repositories, 64 for SHA-256 repositories.
            return (value.Length == 40 || value.Length == 64) && value.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Reads the trimmed first line of a file, opened with all sharing enabled so that Git may write,
        /// replace or delete it at the same time. Returns null when the file does not exist or cannot be read.
        /// </summary>
        private static string ReadFirstLine(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                // HEAD may be replaced by Git while being read; a failure then yields null rather
                // than an exception.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    return reader.ReadLine()?.Trim();
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
