namespace CopyBranchName
{
    /// <summary>
    /// A selected branch. <see cref="RepositoryPath" /> is the local work tree, used to report
    /// which repository the branch was copied from.
    /// </summary>
    internal sealed class SelectedBranch
    {
        /// <summary>
        /// RepositoryPath may be null or empty, in which case the status text omits the repository
        /// name.
        /// </summary>
        public SelectedBranch(string name, string repositoryPath)
        {
            Name = name;
            RepositoryPath = repositoryPath;
        }

        public string Name { get; }
        public string RepositoryPath { get; }
    }
}
