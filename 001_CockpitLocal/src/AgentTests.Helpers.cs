using System.Text.Json.Nodes;
using SkiaSharp;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace CockpitLocal;

/// <summary>The helpers both suites call.</summary>
internal static partial class AgentTests
{
    /// Records started job ids in the first list and end notices in the second.
    private sealed class TestTracker(List<string> started, List<JsonObject> ended) : IJobTracker
    {
        public void Started(string jobId, int pid, DateTime startUtc) { lock (started) started.Add(jobId); }
        public void Ended(JsonObject notice) { lock (ended) ended.Add(notice); }
    }

    /// A PNG drawn with enough detail that its JPEG re-encoding is well over 1000 bytes.
    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { StrokeWidth = 3 })
        {
            canvas.Clear(SKColors.White);
            for (var x = 0; x < width; x += 16)
            {
                paint.Color = new SKColor((byte)(x * 7), (byte)(x * 3), (byte)(255 - x % 256));
                canvas.DrawLine(x, 0, width - x, height, paint);
            }
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// A PDF with one page of text for each string.
    private static byte[] Pdf(string[] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages) builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(50, 750), font);
        return builder.Build();
    }
}
