/*
 * Places a temporary crosshair marker at a point in a Revit view and returns a Danish status
 * message. The 32×32 marker bitmap is drawn with WPF and saved in the temp folder. The temporary
 * graphics manager then shows that file as an in-canvas control, with the label as its tooltip.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Autodesk.Revit.DB;

namespace TalreVio.Revit;

internal static class BcfMarker
{
    public static string Add(Document document, View view, XYZ point, string label)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), "X-PORT-bcf-point-v1.bmp");
            // The bitmap is rendered only when the file is missing; an existing file at that path
            // is reused as it is.
            if (!File.Exists(path))
            {
                var visual = new DrawingVisual();
                using (var drawing = visual.RenderOpen())
                {
                    drawing.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 128, 128)), null, new Rect(0, 0, 32, 32));
                    // The wider white ring is drawn first, so the red ring drawn on top of it gets
                    // a light outline against the teal square.
                    drawing.DrawEllipse(null, new Pen(Brushes.White, 5), new System.Windows.Point(16, 16), 9, 9);
                    drawing.DrawEllipse(null, new Pen(Brushes.DarkRed, 2), new System.Windows.Point(16, 16), 9, 9);
                    drawing.DrawLine(new Pen(Brushes.DarkRed, 2), new System.Windows.Point(16, 1), new System.Windows.Point(16, 31));
                    drawing.DrawLine(new Pen(Brushes.DarkRed, 2), new System.Windows.Point(1, 16), new System.Windows.Point(31, 16));
                }
                var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                var encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // The stream is disposed when this block ends, so the file is complete before
                // AddControl reads the path.
                using var stream = File.Create(path);
                encoder.Save(stream);
            }

            var manager = TemporaryGraphicsManager.GetTemporaryGraphicsManager(document);
            using var control = new InCanvasControlData(path, point);
            var controlId = manager.AddControl(control, view.Id);
            manager.SetTooltip(controlId, label);
            return "Krydset viser BCF-punktet. Markøren er midlertidig grafik, ikke en bygningsdel.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Autodesk.Revit.Exceptions.InvalidOperationException or Autodesk.Revit.Exceptions.ArgumentException)
        {
            // Only these four exception types become this fallback message; any other exception
            // propagates to the caller.
            return "Punktet er kontrolleret, men den midlertidige markør kunne ikke tegnes.";
        }
    }
}
