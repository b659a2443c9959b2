/*
 * Constants describing the extension's identity and listing: its ID, display name, description,
 * language, version, author, tags, and a flag marking whether it is a preview release.
 */
namespace CopyBranchName
{
    internal sealed class Vsix
    {
        /// <summary>
        /// The ID joins the extension name to a GUID.
        /// </summary>
        public const string Id = "CopyBranchName.e8f9ce20-c64f-4068-8cf4-9be9db3a31f5";
        public const string Name = "Copy Branch Name";
        public const string Description = "Copy the current Git branch name to the clipboard from the Git menu, the right-click Git submenu, document tabs or Ctrl+Shift+Alt+B. Right-click any branch in the Git Repository window or branch picker to copy that one.";
        public const string Language = "en-US";
        public const string Version = "1.0.4";
        public const string Author = "Jordan Fieldstone";
        public const string Tags = "git; branch; clipboard; copy";
        public const bool IsPreview = false;
    }
}
