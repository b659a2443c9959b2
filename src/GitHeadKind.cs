/*
 * Lists three kinds of Git HEAD: on a branch, detached, or unknown.
 */
namespace CopyBranchName
{
    internal enum GitHeadKind
    {
        Branch,
        Detached,
        Unknown
    }
}
