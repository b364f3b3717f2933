/*
 * Runs the ocr command on a sample image and on bad input. The checks cover the image size, the
 * recognised text of each line, rough box bounds, line order and confidence. They also check the
 * reasons given for a missing file and for a file that cannot be decoded.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace WinHelper.Tests
{
    public class OcrTests
    {
        [Fact]
        public void OcrReadsTheLinesOfAnImage()
        {
            using (Desktop desktop = new Desktop())
            {
                JsonElement ocr = desktop.Ok("ocr", Path.Combine(Desktop.StubsFolder, "ocr-sample.png"));
                Assert.Equal(420, ocr.GetProperty("w").GetInt32());
                Assert.Equal(120, ocr.GetProperty("h").GetInt32());
                JsonElement[] lines = ocr.GetProperty("lines").EnumerateArray().ToArray();
                Assert.Equal(new[] { "Quick brown fox", "jumps over 42 dogs" }, lines.Select(l => l.GetProperty("text").GetString()));
                // Each box is read as four integers, indexed below as left, top, width and height.
                int[][] boxes = lines.Select(l => l.GetProperty("box").EnumerateArray().Select(v => v.GetInt32()).ToArray()).ToArray();
                foreach (int[] box in boxes)
                {
                    Assert.InRange(box[0], 10, 40);
                    Assert.InRange(box[2], 200, 320);
                    Assert.InRange(box[3], 15, 40);
                }
                // The second line's top must be at or below the first line's top plus its height,
                // so the lines do not overlap and are in reading order.
                Assert.True(boxes[1][1] >= boxes[0][1] + boxes[0][3]);
                // Every recognised line is expected to report a confidence of exactly 1.
                Assert.All(lines, l => Assert.Equal(1, l.GetProperty("conf").GetInt32()));
            }
        }

        [Fact]
        public void OcrFailsForAMissingOrUndecodableFile()
        {
            using (Desktop desktop = new Desktop())
            {
                desktop.Fails("file not found", "ocr", Path.Combine(desktop.Folder, "missing.png"));
                string text = Path.Combine(desktop.Folder, "text.png");
                // The file exists but holds text, so the failure comes from decoding and not from
                // lookup.
                File.WriteAllText(text, "not an image");
                desktop.Fails("InvalidOperationException: WinRT async failed: Error", "ocr", text);
            }
        }
    }
}
