/*
 * Finds the Git branch row under the mouse, or failing that under keyboard focus. It walks up the
 * WPF tree to the nearest list selector and reads that selector's item by reflection. FindGitRow
 * climbs using GetParent, which tries visual parents before logical ones. FromRow then turns a row
 * that holds a branch ref or a common branch into a SelectedBranch. Every public entry point must
 * run on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;

namespace CopyBranchName
{
    /// <summary>
    /// Builds a target branch straight from the element under the mouse, without needing to
    /// reach it through VS's command routing (which doesn't support "target context").
    /// </summary>
    static class SelectedBranchFinder
    {
        /// <summary>
        /// Returns null both when no Git row is found and when the row found is not a branch.
        /// </summary>
        public static SelectedBranch TryFind()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            SelectedBranch branch;
            TryFindRow(out branch);
            return branch;
        }

        /// <summary>
        /// Returns true whenever a Git row was found, even if branch is null because that row holds
        /// no branch, so callers can tell a non-branch row from no row.
        /// </summary>
        public static bool TryFindRow(out SelectedBranch branch)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Keyboard focus is tried only when the mouse path yields no Git row.
            object row = FindGitRow(Mouse.DirectlyOver as DependencyObject)
                      ?? FindGitRow(Keyboard.FocusedElement as DependencyObject);
            branch = FromRow(row);
            return row != null;
        }

        static object FindGitRow(DependencyObject start)
        {
            // Remember the DataContext of the ListBoxItem passed on the way up, in case
            // the Selector above has no selected item.
            object rowDataContext = null;
            for (DependencyObject element = start; element != null; element = GetParent(element))
            {
                var item = element as ListBoxItem;
                if (item != null)
                {
                    // With nested ListBoxItems, each one overwrites this, so the item nearest the
                    // Selector is kept.
                    rowDataContext = item.DataContext;
                    continue;
                }

                var selector = element as Selector;
                if (selector != null)
                {
                    // The first Selector reached ends the search. Its item counts only if its
                    // type's namespace starts with Microsoft.TeamFoundation.Git; otherwise the
                    // result is null without climbing further.
                    object candidate = selector.SelectedItem ?? rowDataContext;
                    return candidate != null && (candidate.GetType().Namespace ?? string.Empty).StartsWith("Microsoft.TeamFoundation.Git", StringComparison.Ordinal)
                        ? candidate
                        : null;
                }
            }
            return null;
        }

        static DependencyObject GetParent(DependencyObject element)
        {
            // Visual tree first, then the logical tree.
            DependencyObject parent = element is Visual
                ? VisualTreeHelper.GetParent(element)
                : null;
            if (parent == null)
            {
                parent = LogicalTreeHelper.GetParent(element);
            }
            return parent;
        }

        static SelectedBranch FromRow(object row)
        {
            if (row == null)
            {
                return null;
            }

            // A row with a GitRef yields a branch only if the ref's type implements an interface
            // named IGitBranch and has a non-empty Name. Otherwise the result is null, and
            // CommonBranch is never tried.
            var gitRef = GetProperty(row, "GitRef");
            if (gitRef != null)
            {
                string name = gitRef.GetType().GetInterface("IGitBranch") != null
                    ? GetProperty(gitRef, "Name") as string
                    : null;
                return string.IsNullOrEmpty(name)
                    ? null
                    : new SelectedBranch(name, GetProperty(gitRef, "RepositoryPath") as string);
            }

            if (GetProperty(row, "CommonBranch") != null)
            {
                string name = GetProperty(row, "DisplayName") as string;
                // Common-branch rows give no repository path, so the path passed is null.
                return string.IsNullOrEmpty(name) ? null : new SelectedBranch(name, null);
            }

            return null;
        }

        static object GetProperty(object target, string name)
        {
            try
            {
                // Non-public properties are included. A missing property gives null through the
                // null-conditional call.
                return target.GetType()
                    .GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.GetValue(target);
            }
            catch (Exception ex) when (ex is System.Reflection.TargetInvocationException
                                    || ex is System.Reflection.AmbiguousMatchException
                                    || ex is System.MethodAccessException)
            {
                // Probing a row must never break the menu click.
                return null;
            }
        }
    }
}
