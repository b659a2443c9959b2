/*
 * Visual Studio package that loads in the background once a Git repository is open, contributes
 * the menu resource and registers the branch copy commands during initialization.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace CopyBranchName
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration(Vsix.Name, Vsix.Description, Vsix.Version)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad(PackageGuids.UICONTEXT_RepositoryOpenString, PackageAutoLoadFlags.BackgroundLoad)]
    [Guid(PackageGuids.CopyBranchNameString)]
    public sealed class CopyBranchNamePackage : AsyncPackage
    {
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Registration needs the UI thread, and switching honours cancellation of package
            // loading.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            await CopyBranchNameCommand.InitializeAsync(this);
        }
    }
}
