/*
 * Adds two Git branch copy commands to Visual Studio menus and reports each outcome in the status
 * bar. The plain command collects three candidate paths on the UI thread: the item selected in a
 * tool window, the active document and the solution. It then reads HEAD through GitHeadReader on a
 * background thread and copies a branch name or a detached commit id. The selected command keeps a
 * SelectedBranch captured during its status query, valid for a limited time, and on execution uses
 * that capture or a fresh lookup. Both handlers start asynchronous work on the package's
 * JoinableTaskFactory and return without waiting for it.
 */
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Task = System.Threading.Tasks.Task;

namespace CopyBranchName
{
    /// <summary>Copies the current Git branch name of the selected item, active document or solution to the clipboard.</summary>
    internal sealed class CopyBranchNameCommand
    {
        /// <summary>
        /// Owning package, used for its JoinableTaskFactory and for every service lookup.
        /// </summary>
        private readonly AsyncPackage _package;
        /// <summary>
        /// Both commands are visible only while this context is active.
        /// </summary>
        private readonly UIContext _repositoryOpen = UIContext.FromUIContextGuid(VSConstants.UICONTEXT.RepositoryOpen_guid);
        /// <summary>
        /// Written by the selected command's status query and taken by ExecuteSelected, both on the
        /// UI thread; null hides that command.
        /// </summary>
        private SelectedBranch _capturedBranch;
        /// <summary>
        /// UTC time of the last successful capture, compared against CaptureLifetime.
        /// </summary>
        private DateTime _capturedAt;
        /// <summary>
        /// A capture made at time t survives status queries that find no row until t+60s; a query
        /// at t+61s clears it.
        /// </summary>
        private static readonly TimeSpan CaptureLifetime = TimeSpan.FromSeconds(60);

        private CopyBranchNameCommand(AsyncPackage package)
        {
            _package = package;
        }

        /// <summary>
        /// Both menu items share one command instance, so the capture fields are shared between
        /// their handlers. If the service is not an OleMenuCommandService, no command is
        /// registered.
        /// </summary>
        public static async Task InitializeAsync(AsyncPackage package)
        {
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (await package.GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                var command = new CopyBranchNameCommand(package);

                var menuCommandId = new CommandID(PackageGuids.CopyBranchNameCmdSet, PackageIds.CopyBranchNameCommand);
                var menuItem = new OleMenuCommand(new EventHandler(command.Execute), menuCommandId);
                menuItem.BeforeQueryStatus += command.OnBeforeQueryStatus;
                commandService.AddCommand(menuItem);

                var selectedMenuCommandId = new CommandID(PackageGuids.CopyBranchNameCmdSet, PackageIds.CopySelectedBranchNameCommand);
                var selectedMenuItem = new OleMenuCommand(new EventHandler(command.ExecuteSelected), selectedMenuCommandId);
                selectedMenuItem.BeforeQueryStatus += command.OnBeforeQueryStatusSelected;
                commandService.AddCommand(selectedMenuItem);
            }
        }

        private void OnBeforeQueryStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnBeforeQueryStatus));

            MenuCommand menuCommand = (OleMenuCommand)sender;

            // The command is only available while a Git repository is open.
            menuCommand.Visible = menuCommand.Enabled =
                _repositoryOpen.IsActive;
        }

        private void OnBeforeQueryStatusSelected(object sender, EventArgs e)
        {
            // The checks run in order. A closed repository always clears the capture. A row found
            // now refreshes the capture and its timestamp. Otherwise the earlier capture is kept
            // until it is older than CaptureLifetime.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnBeforeQueryStatusSelected));

            // Shown only while a repository is open and a selected branch was captured recently.
            if (!_repositoryOpen.IsActive)
            {
                _capturedBranch = null;
            }
            else if (SelectedBranchFinder.TryFindRow(out var selectedBranch))
            {
                _capturedBranch = selectedBranch;
                _capturedAt = DateTime.UtcNow;
            }
            else if (DateTime.UtcNow - _capturedAt > CaptureLifetime)
            {
                _capturedBranch = null;
            }

            MenuCommand menuCommand = (OleMenuCommand)sender;

            menuCommand.Visible = menuCommand.Enabled = _capturedBranch != null;
        }

        private void Execute(object sender, EventArgs e)
        {
            // Runs ExecuteAsync without blocking the menu click; FileAndForget reports any fault
            // of that task under the given name instead of throwing to the caller.
            VsTaskLibraryHelper.FileAndForget(
                _package.JoinableTaskFactory.RunAsync(ExecuteAsync),
                "CopyBranchName/Execute");
        }

        /// <summary>
        /// Copies the branch captured while the menu status was queried.
        /// </summary>
        private void ExecuteSelected(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteSelected));

            // The capture is taken and cleared before the asynchronous work starts, so a later
            // status query or execution cannot reuse it; the local copy carries it into the
            // lambda.
            var captured = _capturedBranch;
            _capturedBranch = null;

            VsTaskLibraryHelper.FileAndForget(
                _package.JoinableTaskFactory.RunAsync(() => ExecuteSelectedAsync(captured)),
                "CopyBranchName/ExecuteSelected");
        }

        /// <summary>
        /// Uses the captured branch if there is one; otherwise looks up the selection again, once more
        /// after a short delay, before reporting that no branch is available.
        /// </summary>
        private async Task ExecuteSelectedAsync(SelectedBranch captured)
        {
            // SelectedBranchFinder is only called after switching to the UI thread.
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();

            var selectedBranch = captured ?? SelectedBranchFinder.TryFind();
            if (selectedBranch == null)
            {
                // Only one retry is made, after 250 ms. The delay may resume on another thread, so
                // the next line returns to the UI thread before the lookup.
                await Task.Delay(TimeSpan.FromMilliseconds(250));
                await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
                selectedBranch = SelectedBranchFinder.TryFind();
            }

            if (selectedBranch == null)
            {
                await SetStatusTextAsync("Could not determine the selected Git branch.");
                return;
            }

            if (TrySetClipboardText(selectedBranch.Name, out var error))
            {
                // When RepositoryPath is null or empty, RepositoryName gives null and the message
                // leaves out the repository part.
                var repositoryName = RepositoryName(selectedBranch.RepositoryPath);
                await SetStatusTextAsync(repositoryName == null
                    ? $"Copied Git branch name '{selectedBranch.Name}' to the clipboard."
                    : $"Copied Git branch name '{selectedBranch.Name}' to the clipboard ({repositoryName}).");
            }
            else
            {
                await SetStatusTextAsync(error);
            }
        }

        private async Task ExecuteAsync()
        {
            // Selection and solution services must be queried on the UI thread first.
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();

            // These are the candidates in priority order. Any of them may be null when there is no
            // selection, document or solution.
            var selectedItemPath = await GetSelectedItemPathAsync();
            var activeDocumentPath = await GetActiveDocumentPathAsync();
            var solutionPath = await GetSolutionPathAsync();

            // Read the branch on a background thread, because it touches the file system.
            await TaskScheduler.Default;
            // The first non-null result wins. TryRead gives null for null, empty or relative paths
            // and for paths outside any repository, so the search falls back from the selection to
            // the document and then to the solution.
            var head = GitHeadReader.TryRead(selectedItemPath)
                ?? GitHeadReader.TryRead(activeDocumentPath)
                ?? GitHeadReader.TryRead(solutionPath);

            // Clipboard access and status text need the UI thread again.
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (head == null)
            {
                await SetStatusTextAsync("No Git repository found for the selected item, the active document or the open solution.");
                return;
            }

            var repositoryName = RepositoryName(head.WorkTreeRoot);

            switch (head.Kind)
            {
                case GitHeadKind.Branch:
                    if (TrySetClipboardText(head.Value, out var clipboardError))
                    {
                        // IsRebasing is set only when HEAD is detached and a rebase head-name file
                        // names a branch; Value is then that branch.
                        var rebaseNote = head.IsRebasing ? ", rebase in progress" : string.Empty;
                        await SetStatusTextAsync($"Copied Git branch name '{head.Value}' to the clipboard ({repositoryName}{rebaseNote}).");
                    }
                    else
                    {
                        await SetStatusTextAsync(clipboardError);
                    }
                    break;

                case GitHeadKind.Detached:
                    if (TrySetClipboardText(head.Value, out clipboardError))
                    {
                        // For Detached, Value is a 40 or 64 character hex object id, so a
                        // 7-character prefix always exists; the full id is copied and only the
                        // prefix is shown.
                        await SetStatusTextAsync($"HEAD is detached in {repositoryName}; copied commit {head.Value.Substring(0, 7)} to the clipboard instead of a branch name.");
                    }
                    else
                    {
                        await SetStatusTextAsync(clipboardError);
                    }
                    break;

                default:
                    // Unknown covers an unreadable HEAD, a ".git" file that does not resolve, the
                    // reftable placeholder and any symbolic ref outside refs/heads.
                    await SetStatusTextAsync($"Could not determine the current Git branch of {repositoryName}: unsupported repository format.");
                    break;
            }
        }

        private async Task<string> GetSelectedItemPathAsync()
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();

            // The selection only counts when the active window frame is a tool window; otherwise
            // the method returns null.
            if (!(await _package.GetServiceAsync(typeof(SVsShellMonitorSelection)) is IVsMonitorSelection monitorSelection) ||
                ErrorHandler.Failed(monitorSelection.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_WindowFrame, out var windowFrameValue)) ||
                !(windowFrameValue is IVsWindowFrame windowFrame) ||
                ErrorHandler.Failed(windowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_Type, out var frameType)) ||
                Convert.ToInt32(frameType) != (int)__WindowFrameTypeFlags.WINDOWFRAMETYPE_Tool)
            {
                return null;
            }

            var hierarchyPointer = IntPtr.Zero;
            var selectionContainerPointer = IntPtr.Zero;

            try
            {
                // Multiple selection (VSITEMID_SELECTION), an empty selection (VSITEMID_NIL) or a
                // null hierarchy all give null. A canonical name that is not a rooted path is
                // later rejected by TryRead.
                if (ErrorHandler.Failed(monitorSelection.GetCurrentSelection(out hierarchyPointer, out var itemId, out _, out selectionContainerPointer)) ||
                    hierarchyPointer == IntPtr.Zero ||
                    itemId == VSConstants.VSITEMID_NIL ||
                    itemId == VSConstants.VSITEMID_SELECTION)
                {
                    return null;
                }

                return Marshal.GetObjectForIUnknown(hierarchyPointer) is IVsHierarchy hierarchy &&
                       ErrorHandler.Succeeded(hierarchy.GetCanonicalName(itemId, out var itemPath))
                    ? itemPath
                    : null;
            }
            finally
            {
                // GetCurrentSelection hands out referenced COM pointers, so each non-zero one must
                // be released on every exit path, including the early return.
                if (hierarchyPointer != IntPtr.Zero)
                {
                    Marshal.Release(hierarchyPointer);
                }

                if (selectionContainerPointer != IntPtr.Zero)
                {
                    Marshal.Release(selectionContainerPointer);
                }
            }
        }

        private async Task<string> GetActiveDocumentPathAsync()
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();

            // SEID_DocumentFrame gives the active document frame even while a tool window has
            // focus. A moniker that is not a string yields null.
            if (!(await _package.GetServiceAsync(typeof(SVsShellMonitorSelection)) is IVsMonitorSelection monitorSelection) ||
                ErrorHandler.Failed(monitorSelection.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_DocumentFrame, out var documentFrameValue)) ||
                !(documentFrameValue is IVsWindowFrame documentFrame) ||
                ErrorHandler.Failed(documentFrame.GetProperty((int)__VSFPROPID.VSFPROPID_pszMkDocument, out var documentPath)))
            {
                return null;
            }

            return documentPath as string;
        }

        private async Task<string> GetSolutionPathAsync()
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (!(await _package.GetServiceAsync(typeof(SVsSolution)) is IVsSolution solution) ||
                ErrorHandler.Failed(solution.GetSolutionInfo(out var solutionDirectory, out var solutionFile, out _)))
            {
                return null;
            }

            // Either value works as a starting point, because TryRead searches upward from the
            // parent of a path that is not a directory.
            return string.IsNullOrEmpty(solutionDirectory) ? solutionFile : solutionDirectory;
        }

        /// <summary>Best effort friendly name of the repository work tree used in status text.</summary>
        private static string RepositoryName(string workTreeRoot)
        {
            if (string.IsNullOrEmpty(workTreeRoot))
            {
                return null;
            }

            // Example: "C:\src\repo\" is trimmed to "C:\src\repo" and gives "repo". A root like
            // "C:\" gives an empty file name, so the untrimmed root is returned instead.
            var trimmed = workTreeRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var name = Path.GetFileName(trimmed);
            return string.IsNullOrEmpty(name) ? workTreeRoot : name;
        }

        /// <summary>
        /// Only ExternalException, such as a clipboard held by another process, becomes an error
        /// message; any other exception propagates to the caller.
        /// </summary>
        private static bool TrySetClipboardText(string text, out string error)
        {
            try
            {
                Clipboard.SetText(text);
                error = null;
                return true;
            }
            catch (ExternalException e)
            {
                error = "Could not copy the Git branch name to the clipboard: " + e.Message;
                return false;
            }
        }

        private async Task SetStatusTextAsync(string text)
        {
            // IVsStatusbar is used on the UI thread. When the service is unavailable, the text is
            // silently dropped.
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (await _package.GetServiceAsync(typeof(SVsStatusbar)) is IVsStatusbar statusBar)
            {
                // A frozen status bar ignores updates, so thaw it first.
                statusBar.IsFrozen(out var isFrozen);
                if (isFrozen != 0)
                {
                    statusBar.FreezeOutput(0);
                }

                statusBar.SetText(text);
            }
        }
    }
}
