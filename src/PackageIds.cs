/*
 * Numeric IDs for this package's two commands, plus group IDs named after Git menus, editor
 * context menus and branch context menus.
 */
namespace CopyBranchName
{
    internal sealed class PackageIds
    {
        /// <summary>
        /// Each ID is paired with a command-set GUID from PackageGuids to form a full command
        /// identity.
        /// </summary>
        public const int CopyBranchNameCommand = 0x0100;
        public const int CopySelectedBranchNameCommand = 0x0101;
        public const int GitRootMenu_BranchGroup = 0xE006;
        public const int GitEditor_Context_SixthGroup = 0xE075;
        public const int GitChanges_AdditionalOperations_BranchGroup = 0xE02A;
        public const int GitRepositoryWindow_BranchContextMenu_FirstGroup = 0xE160;
        public const int GitBranches_BranchContextMenu_FirstGroup = 0xE042;
        public const int GitRefPicker_BranchContextMenu_FirstGroup = 0xE064;
        public const int GitRefPicker_CommonBranchContextMenu_FirstGroup = 0xE06A;
    }
}
