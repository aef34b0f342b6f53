/*
 * Unit tests pin the input rules (download links, required values and existing folders), the
 * matching of queued links, the free-space text and how a topic video's state and links decide
 * what can be selected. Each test builds one rule or object and compares its outputs with the
 * expected values.
 */
using System.IO;
using RenmeNo.Helpers;
using RenmeNo.Models;
using Xunit;
using static RenmeNo.Models.Enums;

namespace RenmeNo.Tests
{
    public class RuleTests
    {
        // the rule on DownloadContext.DownloadUri and on links typed or passed to the program
        [Theory]
        [InlineData(null, false, "请输入视频的下载地址！")]
        [InlineData("http://v/1.m3u8\nhttp://v/2.m3u8", false, "请输入视频的下载地址！")]
        [InlineData("ftp://v/1.m3u8", false, "不是有效http/https开头的链接地址！")]
        [InlineData("https://v/1.mp4", false, "仅支持.m3u8地址，如：http://vzan/xxx.m3u8")]
        [InlineData(" HTTPS://v/1.M3U8?name=a.mp4 ", true, "")]
        public void DownloadLinkMustBeHttpM3u8(string link, bool valid, string message)
        {
            // The extension is passed in. The data expects null and a two-line value to get the
            // same message, while spaces around the link, upper-case scheme and extension, and a
            // query string still pass.
            var rule = new HttpUriValidationAttribute(".m3u8");

            // Comparing tuples checks validity and message in one assertion, so a valid input must
            // also leave the message empty.
            Assert.Equal((valid, message), (rule.IsValid(link), rule.ErrorMessage));
        }

        [Theory]
        [InlineData(" ", false, "请选择存储位置！")]
        [InlineData("x", true, "")]
        public void RequiredValueMustNotBeBlank(string value, bool valid, string message)
        {
            var rule = new RequireValidationAttribute("请选择存储位置！");

            Assert.Equal((valid, message), (rule.IsValid(value), rule.ErrorMessage));
        }

        [Theory]
        [InlineData(" ", false, "请选择文件夹！")]
        [InlineData("no-such-folder", false, "文件夹不存在！")]
        [InlineData("", true, "")]
        public void FolderMustExist(string name, bool valid, string message)
        {
            var rule = new DirectoryValidationAttribute("请选择文件夹！");
            // The blank name stays unjoined because joining it to Root would give a non-blank
            // path. An empty name joins to Root itself, which Init creates, so that case must
            // pass.
            var folder = name == " " ? name : Path.Combine(TestEnvironment.Root, name);

            Assert.Equal((valid, message), (rule.IsValid(folder), rule.ErrorMessage));
        }

        [Theory]
        [InlineData("http://v/1.m3u8?t=1", "HTTP://V/1.M3U8", true)]
        [InlineData("http://v/1.m3u8", "http://v/1.m3u8?t=2", true)]
        [InlineData("http://v/1.m3u8?t=1", "http://v/2.m3u8?t=1", false)]
        public void QueuedLinkMatchesIgnoringQueryAndCase(string queued, string link, bool equal)
        {
            // Only the query or letter case differs in the matching rows, so the last row shows
            // that a different path still fails.
            Assert.Equal(equal, Common.M3U8UrlEquals(queued, link));
        }

        [Theory]
        [InlineData(1023L, "1023B")]
        [InlineData(1024L, "1.00KB")]
        [InlineData(1572864L, "1.50MB")]
        [InlineData(1073741824L, "1.00GB")]
        [InlineData(1099511627776L, "1.00TB")]
        public void FreeSpaceIsShownInLargestUnit(long length, string desc)
        {
            // For example, 1572864 is 1.5 × 1048576, giving "1.50MB", while 1023 stays below one
            // KB and is shown in bytes.
            Assert.Equal(desc, Common.GetSpaceDesc(length));
        }

        // The state goes as int: xunit drops a theory whose data holds an enum of the app assembly.
        [Theory]
        [InlineData((int)VideoStatus.endlive, "http://v/1.m3u8", null, true, false, true)]
        [InlineData((int)VideoStatus.endlive, null, "http://v/1c.m3u8", false, true, true)]
        [InlineData((int)VideoStatus.endlive, null, null, false, false, false)]
        [InlineData((int)VideoStatus.nopush, "http://v/1.m3u8", "http://v/1c.m3u8", true, true, false)]
        [InlineData((int)VideoStatus.mergeing, "http://v/1.m3u8", "http://v/1c.m3u8", true, true, false)]
        [InlineData((int)VideoStatus.record, "http://v/1.m3u8", "http://v/1c.m3u8", false, false, false)]
        public void TopicVideoHasVideoByStateAndLinks(int state, string original, string cut, bool hasOriginal, bool hasCut, bool hasVideo)
        {
            // The int is cast back to the enum here.
            var video = new GambitVideoInfo { VideoState = (VideoStatus)state, OriginalDownloadUrl = original, CutDownloadUrl = cut };

            Assert.Equal((hasOriginal, hasCut, hasVideo), (video.IsOriginalSelectable, video.IsCutSelectable, video.IsHasVideo));
        }

        [Fact]
        public void TopicVideoStaysSelectableWhileOneLinkIsFree()
        {
            var video = new GambitVideoInfo { OriginalDownloadUrl = "http://v/1.m3u8", CutDownloadUrl = "http://v/1c.m3u8" };

            video.IsOriginalSelectable = false; // original already queued
            Assert.True(video.IsSelectable);
            video.IsCutSelectable = false;
            Assert.False(video.IsSelectable);
            video.IsOriginalSelectable = true;
            Assert.True(video.IsSelectable);

            // With a single link, clearing its flag leaves nothing selectable, because the missing
            // cut link does not count as free.
            var originalOnly = new GambitVideoInfo { OriginalDownloadUrl = "http://v/2.m3u8" };
            originalOnly.IsOriginalSelectable = false;
            Assert.False(originalOnly.IsSelectable);
        }
    }
}
