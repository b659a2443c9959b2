using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace CopyBranchName
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration("Copy Branch Name", "Copy the current Git branch name to the clipboard from the Git menu, the right-click Git submenu, document tabs or Ctrl+Shift+Alt+B. Right-click any branch in the Git Repository window or branch picker to copy that one.", "1.0.4")]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad("{D8CDD15A-D1F0-4AD5-B0F4-2DE654546D5B}", PackageAutoLoadFlags.BackgroundLoad)]
    [Guid("fd86fbd7-d932-4a69-812a-4b2084f3f754")]
    public sealed class CopyBranchNamePackage : AsyncPackage
    {
        /// <summary>
        /// The command registration needs the UI thread, so the switch is made here before
        /// delegating.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            await CopyBranchNameCommand.InitializeAsync(this);
        }
    }
}
