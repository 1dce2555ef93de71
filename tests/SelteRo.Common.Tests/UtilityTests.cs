/*
 * Checks string helpers, both ciphers, id generation from names, path cleaning, reflection
 * lookups, the closable queue, stream and writer helpers, and searches through a control tree.
 * Each test asserts exact results, including how null, empty and missing inputs are handled.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using SelteRo.Common;
using SelteRo.Common.IO;
using Xunit;

namespace SelteRo.Common.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void StringExt_TruncatesSplitsAndBlocks()
        {
            Assert.Equal("abc", "abcdef".TruncateTo(3));
            Assert.Null(((string)null).TruncateTo(3));
            // Trimming happens before empty entries are judged, so " , " is dropped with
            // RemoveEmptyEntries but kept as "" with None.
            Assert.Equal(new[] { "a", "b" }, " a , ,b ".SplitAndTrim(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(new[] { "a", "", "b" }, "a, ,b".SplitAndTrim(new[] { ',' }, StringSplitOptions.None));
            Assert.Equal(new[] { "x" }, "'x'".SplitAndTrim(new[] { ',' }, StringSplitOptions.None, '\''));
            // The last block holds whatever remains, so five characters in blocks of three give
            // "abc" and "de".
            Assert.Equal(new[] { "abc", "de" }, "abcde".SplitIntoBlocks(3).ToArray());
            // A non-ASCII character survives the round trip through the stream read with the
            // reader's default UTF-8.
            Assert.Equal("é", new StreamReader("é".AsStream()).ReadToEnd());
        }

        [Fact]
        public void CryptUtils_RoundTripsBothCiphers()
        {
            // The 24-character key is accepted, while the 5-character key below makes Encrypt
            // throw.
            var key = "0123456789abcdef01234567";
            var tdes = CryptUtils.Encrypt("secret text", key);
            Assert.NotEqual("secret text", tdes);
            Assert.Equal("secret text", CryptUtils.Decrypt(tdes, key));

            var aes = CryptUtils.EncryptAesCbc("secret text", "pass phrase");
            Assert.Equal("secret text", CryptUtils.DecryptAesCbc(aes, "pass phrase"));
            Assert.ThrowsAny<Exception>(() => CryptUtils.Encrypt("x", "short"));
        }

        [Fact]
        public void IdUtil_BuildsIdsFromNames()
        {
            Assert.Equal("my_first_module", IdUtil.GenerateFromName("My First Module!", true, true));
            // Both digit runs are removed, and the space becomes the given separator.
            Assert.Equal("Module-B", IdUtil.GenerateFromName("12Module B2", false, false, '-'));
        }

        [Fact]
        public void SecurityUtil_StripsParentFolderSteps()
        {
            // Each ".." step is removed, not resolved, and forward slashes become backslashes.
            Assert.Equal("a\\b.txt", SecurityUtil.SecureFilePath("../a/..../b.txt".Replace("....", "..")));
            Assert.Equal("", SecurityUtil.SecureFilePath(""));
            Assert.Equal("a\\", SecurityUtil.SecureFilePath("a/.."));
            // The drive prefix is stripped, so the result is relative.
            Assert.Equal("Windows\\x", SecurityUtil.SecureFilePath("C:\\Windows\\x"));
        }

        [Fact]
        public void ReflectionUtil_CreatesInstancesAndFindsMethods()
        {
            Assert.IsType<StringBuilder>(ReflectionUtil.CreateInstance<object>("System.Text.StringBuilder"));
            // A type that exists but does not implement the requested type yields null, while an
            // unknown name throws.
            Assert.Null(ReflectionUtil.CreateInstance<IDisposable>("System.Text.StringBuilder"));
            Assert.Null(ReflectionUtil.CreateInstance<object>(""));
            Assert.Throws<Exception>(() => ReflectionUtil.CreateInstance<object>("No.Such.Type"));
            Assert.IsType<UtilityTests>(ReflectionUtil.CreateInstance<UtilityTests>("SelteRo.Common.Tests.UtilityTests"));
            Assert.Equal("IsNullOrEmpty", ReflectionUtil.GetMethod("System.String", "IsNullOrEmpty").Name);
            Assert.True(ReflectionUtil.IsAssemblyPresent("mscorlib"));
        }

        [Fact]
        public void ConcurrentQueue_StopsHandingOutOnceClosed()
        {
            var queue = new SelteRo.Common.ConcurrentQueue<int>();
            queue.Enqueue(1);
            queue.Enqueue(2);
            Assert.True(queue.TryDequeue(out var first));
            Assert.Equal(1, first);
            // After Close, TryDequeue refuses the remaining item, yet Dequeue still returns it and
            // then returns default(int), 0, once empty.
            queue.Close();
            Assert.False(queue.TryDequeue(out _));
            Assert.Equal(2, queue.Dequeue());
            Assert.Equal(0, queue.Dequeue());
        }

        [Fact]
        public void StreamsAndWriters_KeepTheirText()
        {
            var ms = new MemoryStream(Encoding.UTF8.GetBytes("data")).ToMemoryStream();
            Assert.Equal("data", new StreamReader(ms).ReadToEnd());
            Assert.Equal("text", new StreamReader(StreamUtils.GenerateStreamFromString("text")).ReadToEnd());
            using (var writer = new StringWriterWithEncoding(new StringBuilder(), Encoding.UTF8))
                Assert.Equal(Encoding.UTF8, writer.Encoding);
            Assert.Equal(3, CollectionUtils.GetOrDefault(new System.Collections.Generic.Dictionary<string, int> { { "a", 3 } }, "a", 0));
            // A null key returns the default instead of the ArgumentNullException a Dictionary
            // lookup would throw.
            Assert.Equal(7, CollectionUtils.GetOrDefault(new System.Collections.Generic.Dictionary<string, int>(), null, 7));
        }

        [Fact]
        public void ControlFinder_FindsControlsInTheTree()
        {
            var root = new Panel { ID = "root" };
            var inner = new Panel { ID = "inner" };
            var label = new Label { ID = "lbl" };
            root.Controls.Add(inner);
            inner.Controls.Add(label);
            inner.Controls.Add(new Label { ID = "other" });

            // The search reaches the grandchild and filters by type, so asking for a TextBox with
            // the same ID gives null.
            Assert.Same(label, ControlFinder.FindChildControl<Label>(root, "lbl"));
            Assert.Null(ControlFinder.FindChildControl<TextBox>(root, "lbl"));
            Assert.Equal(2, ControlFinder.FindChildControlsOfType<Label>(root, true).Count());
            // Without recursion, only root's direct children are checked, and none of them is a
            // Label.
            Assert.Empty(ControlFinder.FindChildControlsOfType<Label>(root, false));
        }
    }
}
