/*
 * Loads the command table and the extension manifest copied beside the test assembly and checks
 * that code constants match them. GUID symbols are compared with the Guid fields of PackageGuids,
 * IDSymbol values with the fields of PackageIds, and the manifest's identity and metadata with the
 * Vsix constants. Comparing key-sorted pairs catches missing, extra and differing entries alike.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace CopyBranchName.Tests
{
    /// <summary>
    /// PackageGuids, PackageIds and Vsix mirror the command table and the manifest; a mismatch hides
    /// the commands or breaks the install.
    /// </summary>
    public sealed class SymbolMirrorTests
    {
        private static XDocument Load(string fileName)
        {
            // Files come from the test output folder, so both must be copied there at build.
            return XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName));
        }

        [Fact]
        public void CommandTableSymbols_AndManifestIdentity_MatchTheCode()
        {
            // Matching on LocalName ignores the XML namespace; Single fails if there is no Symbols
            // element or more than one.
            var symbols = Load("VSCommandTable.vsct").Descendants().Where(e => e.Name.LocalName == "Symbols").Single();

            var guids = symbols.Elements().ToDictionary(e => (string)e.Attribute("name"), e => Guid.Parse((string)e.Attribute("value")));
            // Only Guid fields are taken, so other static fields of PackageGuids are skipped.
            var codeGuids = typeof(PackageGuids).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(Guid))
                .ToDictionary(f => f.Name, f => (Guid)f.GetValue(null));
            // Sorting by key makes dictionary order irrelevant before the pairwise comparison.
            Assert.Equal(codeGuids.OrderBy(p => p.Key), guids.OrderBy(p => p.Key));

            var ids = symbols.Descendants().Where(e => e.Name.LocalName == "IDSymbol")
                .ToDictionary(e => (string)e.Attribute("name"), e => Convert.ToInt32((string)e.Attribute("value"), 16));
            var codeIds = typeof(PackageIds).GetFields(BindingFlags.Public | BindingFlags.Static)
                .ToDictionary(f => f.Name, f => (int)f.GetValue(null));
            Assert.Equal(codeIds.OrderBy(p => p.Key), ids.OrderBy(p => p.Key));

            var metadata = Load("source.extension.vsixmanifest").Root.Elements().Single(e => e.Name.LocalName == "Metadata");
            var identity = metadata.Elements().Single(e => e.Name.LocalName == "Identity");
            Func<string, string> text = name => metadata.Elements().Single(e => e.Name.LocalName == name).Value;
            Assert.Equal(Vsix.Id, (string)identity.Attribute("Id"));
            Assert.Equal(Vsix.Version, (string)identity.Attribute("Version"));
            Assert.Equal(Vsix.Language, (string)identity.Attribute("Language"));
            // Vsix.Author is expected in the manifest's Publisher attribute.
            Assert.Equal(Vsix.Author, (string)identity.Attribute("Publisher"));
            Assert.Equal(Vsix.Name, text("DisplayName"));
            Assert.Equal(Vsix.Description, text("Description"));
            Assert.Equal(Vsix.Tags, text("Tags"));
            // The manifest marks preview only by the presence of a Preview element.
            Assert.Equal(Vsix.IsPreview, metadata.Elements().Any(e => e.Name.LocalName == "Preview"));
        }
    }
}
