/*
 * Checks small rules of the program's helpers one at a time: COM-call wrapping, the file-name
 * filter, path lookups in XmlDoc, whether a destination counts as enabled with its drive-list
 * shortening, and when a language item calls its handler. Each test builds what it needs and
 * shares no state with the others, apart from the AppData folder of the shared collection.
 */
using System;
using System.Runtime.InteropServices;
using D2DCOM;
using Disc2Device;
using Disc2Device.Helper;
using Xunit;

namespace D2D.Tests
{
    /// <summary>
    /// Sharing the "AppData" collection keeps this class from running at the same time as the
    /// settings and log tests, which read and write under the same AppData folder.
    /// </summary>
    [Collection("AppData")]
    public class RuleTests
    {
        // Utils reads AppData when it is first used.
        private readonly string _appData = AppDataFolder.Path;

        [Fact]
        public void SafeComCallSwallowsComErrorsAndRethrowsOthersOnlyWhenAsked()
        {
            // A COMException gives the fallback -1 even with the rethrow flag set, so COM errors
            // are always swallowed.
            Assert.Equal(-1, Infra.SafeCOMCall<int>(-1, () => { throw new COMException("gone"); }, true));
            // Without the flag, an exception that is not a COM error also gives the fallback.
            Assert.Equal(-1, Infra.SafeCOMCall<int>(-1, () => { throw new InvalidOperationException(); }));
            // With the flag set, only non-COM exceptions get out of the wrapper.
            Assert.Throws<InvalidOperationException>(() => Infra.SafeCOMCall(() => { throw new InvalidOperationException(); }, true));
            // When nothing throws, the wrapper returns the call's own value, 4, not the fallback.
            Assert.Equal(4, Infra.SafeCOMCall(-1, () => 4));
        }

        [Fact]
        public void OnlyPlainFileNamesPassTheRenameFilter()
        {
            Assert.True(Utils.CheckValidFileSystemName("03 Intro"));
            Assert.False(Utils.CheckValidFileSystemName(""));
            Assert.False(Utils.CheckValidFileSystemName(null));
            Assert.False(Utils.CheckValidFileSystemName("a/b"));
            Assert.False(Utils.CheckValidFileSystemName("a\0b"));
        }

        [Fact]
        public void XmlDocPathsWalkChildrenInTheDocumentNamespace()
        {
            // The file is deleted before any lookup, so the test passes only if XmlDoc reads the
            // whole file in its constructor.
            string path = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(path, "<Root xmlns=\"urn:d2d\"><A><B>1</B><B>2</B></A></Root>");
            var doc = new XmlDoc(path);
            System.IO.File.Delete(path);

            // The paths carry no prefix, yet they match elements in urn:d2d. Where several
            // elements match, the first one's text is returned, here "1".
            Assert.Equal("1", doc.GetValue("A/B"));
            // A missing step in the middle of a path gives null rather than throwing.
            Assert.Null(doc.GetElement("A/C/B"));
            Assert.Empty(doc.GetElements("X"));
            // The count of 2 matches the two B children of the single A, not the one A element.
            Assert.Equal(2, System.Linq.Enumerable.Count(doc.GetElements("A")));
            Assert.Equal(2, System.Linq.Enumerable.Count(doc.GetElements("A", "B")));
            // SetValue reports true only when the value changes. Writing the same "5" again gives
            // false, and so does an empty string, which leaves "5" in place.
            Assert.True(doc.SetValue("A/B", "5"));
            Assert.False(doc.SetValue("A/B", "5"));
            Assert.False(doc.SetValue("A/B", ""));
            Assert.Equal("5", doc.GetValue("A/B"));

            // A wrapper made from an element walks the element's own namespace too.
            Assert.Equal("5", new XmlDoc(doc.Xml).GetValue("A/B"));
        }

        [Fact]
        public void ADestinationNeedsATargetAndLongDriveListsAreShortened()
        {
            D2DTarget folder;
            new D2DControllerClass().CreateLocalFolderTarget("My folders", string.Empty, false, out folder);

            Assert.True(TargetDeviceUtils.CheckDeviceIsEnabled(SourceType.DVDVideo, folder));
            Assert.False(TargetDeviceUtils.CheckDeviceIsEnabled(SourceType.AudioCD, null));
            // Every drive after the first is cut and replaced by "...", so "(E:, F:)" becomes
            // "(E:...)". A name with a single drive comes back unchanged.
            Assert.Equal("Stick (E:...)", TargetDeviceUtils.trimmedDisplayName("Stick (E:, F:)"));
            Assert.Equal("Stick (E:)", TargetDeviceUtils.trimmedDisplayName("Stick (E:)"));
        }

        [Fact]
        public void ALanguageHandlerRunsOnlyOnAChange()
        {
            int calls = 0;
            // The item starts unchecked, so setting false again is no change and makes no call.
            // Null counts as a change, and so does true after it.
            var language = new LanguageItemVM("en", false, l => calls++);

            language.IsChecked = false;
            Assert.Equal(0, calls);
            language.IsChecked = null;
            Assert.Equal(1, calls);
            language.IsChecked = true;
            Assert.Equal(2, calls);
        }
    }
}
