/*
 * Tests for base library helpers: canonicalizing, combining and splitting paths with either
 * separator, the fluent Switch builder, the lease-counted LazyCached value, and JSON that can sit
 * inside a script block.
 */
using System;
using System.IO;
using Privobex.IO;
using Xunit;

namespace Privobex.Tests
{
    public class BaseLibraryTests
    {
        /// <summary>
        /// Each row traces the rules: '.' and empty segments drop and '..' removes the segment
        /// before it. A '..' at a root stays at the root, so C:\.. gives C:\, while a relative path
        /// keeps any '..' it can't resolve, so a/../../b gives ../b.
        /// </summary>
        [Theory]
        [InlineData("/a/./b//c/", '/', "/a/b/c")]
        [InlineData(@"C:\a\..\b\c", '\\', @"C:\b\c")]
        [InlineData(@"C:\..", '\\', @"C:\")]
        [InlineData("/../a", '/', "/a")]
        [InlineData("a/../../b", '/', "../b")]
        [InlineData(@"\\server\share\x\..", '\\', @"\\server\share")]
        public void MakeCanonical(string path, char separator, string expected) => Assert.Equal(expected, PathEx.MakeCanonical(path, separator));

        [Fact]
        public void PathPartsWorkWithEitherSeparator()
        {
            Assert.Equal(@"C:\Svc\conf", PathEx.Combine(@"C:\Svc", "conf"));
            Assert.Equal(@"C:\Svc", PathEx.Combine(@"C:\Svc", ""));
            Assert.Equal("/x", PathEx.Combine("/", "x"));
            Assert.Equal("/a/b", PathEx.Combine('/', "/a/", "/b"));
            Assert.Equal("src", PathEx.GetDirectoryName("src/lib"));
            // A bare file name has an empty directory, not null, while a drive root keeps its
            // trailing separator, so C:\x gives C:\.
            Assert.Equal("", PathEx.GetDirectoryName("package.json"));
            Assert.Equal(@"C:\", PathEx.GetDirectoryName(@"C:\x"));
            // Both separators split, so the last one of either kind wins and a/b\x.zip gives
            // x.zip.
            Assert.Equal("x.zip", PathEx.GetFileName(@"a/b\x.zip"));
            Assert.True(PathEx.IsPathRooted(@"D:\x"));
            Assert.True(PathEx.IsPathRooted("/x"));
            Assert.False(PathEx.IsPathRooted("~/x"));
        }

        [Fact]
        public void SwitchTakesFirstMatchElseDefault()
        {
            // The comparer ignores case, so "b" first matches the "B" case and yields 2; the later
            // exact "b" case is never reached.
            Assert.Equal(2, AH.Switch<string, int>("b", StringComparer.OrdinalIgnoreCase).Case("A", 1).Case("B", 2).Case("b", 3).Default(0).End());
            Assert.Equal(0, AH.Switch<string, int>("z").Case("a", 1).Default(0).End());
            // With no matching case and no Default, End throws instead of returning a default
            // value.
            Assert.Throws<InvalidOperationException>(() => AH.Switch<string, int>("z").Case("a", () => 1).End());
        }

        [Fact]
        public void LazyCachedDisposesWhenLastLeaseEnds()
        {
            int made = 0;
            var cache = new LazyCached<MemoryStream>(() => { made++; return new MemoryStream(); });
            var first = cache.Acquire();
            var second = cache.Acquire();
            Assert.Same(first.Value, second.Value);
            // A second Dispose of the same lease must not release another count, so the stream
            // stays open for the other lease.
            first.Dispose();
            first.Dispose();
            Assert.True(second.Value.CanRead);
            second.Dispose();
            Assert.False(second.Value.CanRead);
            // Acquiring after the last lease has ended builds a new value, which is why the
            // factory has run twice.
            using var third = cache.Acquire();
            Assert.Equal(2, made);
        }

        [Fact]
        public void JsonIsSafeInsideScriptBlocks()
        {
            var json = PrivobexLib.Util.JavaScript.ToJson(new { text = "</script><b>&'" });
            Assert.DoesNotContain("</script>", json);
            Assert.DoesNotContain("<b>", json);
            Assert.Contains("\"text\"", json);
        }
    }
}
