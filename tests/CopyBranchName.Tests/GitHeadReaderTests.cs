/*
 * Tests the branch lookup by building repositories in a fresh temporary folder, with HEAD files,
 * rebase state and gitdir pointer files, then calling GitHeadReader.TryRead on a file or folder
 * inside them. Each test checks the returned Kind, Value, WorkTreeRoot or IsRebasing, or a null
 * result. The constructor creates the folder and Dispose removes it with everything written below
 * it.
 */
using System;
using System.IO;
using Xunit;

namespace CopyBranchName.Tests
{
    /// <summary>
    /// The copy command's branch rules, on repositories written in a temporary folder as git writes them.
    /// </summary>
    public sealed class GitHeadReaderTests : IDisposable
    {
        /// <summary>
        /// Object ids in both git hash formats: 40 hex characters for SHA-1 and 64 for SHA-256.
        /// </summary>
        private const string Sha1 = "0123456789abcdef0123456789abcdef01234567";
        private const string Sha256 = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        /// <summary>
        /// A new Guid in the "N" form (32 hex digits, no hyphens) gives each test instance its own
        /// folder, so tests never see each other's repositories.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "CopyBranchName.Tests", Guid.NewGuid().ToString("N"));

        public GitHeadReaderTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            // Deletes recursively, since each test leaves nested .git folders and files behind.
            Directory.Delete(_root, true);
        }

        /// <summary>Writes a file below the temporary folder, creating its folders, and returns its full path.</summary>
        private string Write(string relativePath, string content)
        {
            var path = Path.Combine(_root, relativePath);
            // Creates every missing parent folder, so one call can build a path like
            // "outer/inner/.git/HEAD".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void Branch_IsReadFromDeepInsideTheNearestWorkTree()
        {
            Write("outer/.git/HEAD", "ref: refs/heads/main\n");
            // A repository nested inside another; the nearer .git must win over the outer one.
            Write("outer/inner/.git/HEAD", "ref: refs/heads/feature/x\n");
            var file = Write("outer/inner/src/deep/File.cs", "class C { }\n");

            var head = GitHeadReader.TryRead(file);

            Assert.Equal(GitHeadKind.Branch, head.Kind);
            Assert.Equal("feature/x", head.Value);
            // The root is the folder holding the .git, not the starting file's folder.
            Assert.Equal(Path.Combine(_root, "outer", "inner"), head.WorkTreeRoot);
            Assert.False(head.IsRebasing);
        }

        [Theory]
        [InlineData(Sha1)]
        [InlineData(Sha256)]
        public void Detached_GivesTheFullObjectId(string id)
        {
            // A detached HEAD holds a bare object id instead of a "ref:" line.
            Write("repo/.git/HEAD", id + "\n");

            var head = GitHeadReader.TryRead(Path.Combine(_root, "repo"));

            Assert.Equal(GitHeadKind.Detached, head.Kind);
            Assert.Equal(id, head.Value);
        }

        [Theory]
        [InlineData("rebase-merge")]
        [InlineData("rebase-apply")]
        public void Rebase_GivesTheBranchBeingRebased(string stateFolder)
        {
            Write("repo/.git/HEAD", Sha1 + "\n");
            // HEAD is detached mid-rebase, but head-name in either state folder names the branch;
            // the test expects "refs/heads/" stripped.
            Write("repo/.git/" + stateFolder + "/head-name", "refs/heads/topic\n");

            var head = GitHeadReader.TryRead(Path.Combine(_root, "repo"));

            Assert.Equal(GitHeadKind.Branch, head.Kind);
            Assert.Equal("topic", head.Value);
            Assert.True(head.IsRebasing);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GitFile_PointerIsFollowed(bool absolute)
        {
            Write("main/.git/worktrees/wt/HEAD", "ref: refs/heads/wt-branch\n");
            // The relative form is resolved from the wt folder, so "../main" reaches the main
            // repository.
            var gitDir = absolute ? Path.Combine(_root, "main", ".git", "worktrees", "wt") : "../main/.git/worktrees/wt";
            Write("wt/.git", "gitdir: " + gitDir + "\n");

            var head = GitHeadReader.TryRead(Path.Combine(_root, "wt"));

            Assert.Equal(GitHeadKind.Branch, head.Kind);
            Assert.Equal("wt-branch", head.Value);
            // WorkTreeRoot stays the folder with the .git file, not the folder it points to.
            Assert.Equal(Path.Combine(_root, "wt"), head.WorkTreeRoot);
        }

        [Fact]
        public void GitFile_ThatCannotBeResolved_GivesUnknownAndEndsTheWalk()
        {
            Write("outer/.git/HEAD", "ref: refs/heads/main\n");
            // The pointer targets a folder that does not exist, yet the outer repository must not
            // be used.
            Write("outer/sub/.git", "gitdir: ../.git/modules/missing\n");

            var head = GitHeadReader.TryRead(Path.Combine(_root, "outer", "sub"));

            Assert.Equal(GitHeadKind.Unknown, head.Kind);
            Assert.Equal(Path.Combine(_root, "outer", "sub"), head.WorkTreeRoot);
        }

        [Theory]
        [InlineData("ref: refs/heads/.invalid\n")]
        [InlineData("ref: refs/remotes/origin/main\n")]
        [InlineData(null)]
        public void UnusableHead_GivesUnknown(string headContent)
        {
            // Only the .git folder is created, so the null case has a repository without HEAD; the
            // other cases give an invalid branch name and a remote ref.
            Directory.CreateDirectory(Path.Combine(_root, "repo", ".git"));
            if (headContent != null)
            {
                Write("repo/.git/HEAD", headContent);
            }

            var head = GitHeadReader.TryRead(Path.Combine(_root, "repo"));

            Assert.Equal(GitHeadKind.Unknown, head.Kind);
            Assert.Equal(Path.Combine(_root, "repo"), head.WorkTreeRoot);
        }

        [Fact]
        public void NoRepositoryAboveThePath_GivesNull()
        {
            // The plain folder holds no .git, so no work tree is found.
            Assert.Null(GitHeadReader.TryRead(Write("plain/File.cs", "class C { }\n")));
        }

        [Theory]
        [InlineData("")]
        [InlineData("relative/File.cs")]
        public void EmptyOrRelativePath_GivesNull(string path)
        {
            // Neither an empty path nor a relative one is resolved against the current folder.
            Assert.Null(GitHeadReader.TryRead(path));
        }
    }
}
