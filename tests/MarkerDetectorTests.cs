using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using Emgu.CV;
using Emgu.CV.Structure;
using MarkerDetection;
using Xunit;
using ZXing;
using ZXing.Common;

public class MarkerDetectorTests
{
    static readonly string[] codeWords = { "10000", "10111", "01001", "01110" };

    // A white page with what draw puts on it.
    static Bitmap Page(Action<Graphics> draw)
    {
        var bmp = new Bitmap(400, 300);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            draw(g);
        }
        return bmp;
    }

    // A grid marker of 10 px cells at (x, y), turned clockwise; badRow replaces its first row.
    static void DrawMarker(Graphics g, int id, int x, int y, int turns = 0, string badRow = null)
    {
        g.FillRectangle(Brushes.Black, x, y, 70, 70);
        for (int r = 1; r < 6; r++)
            for (int c = 1; c < 6; c++)
            {
                string row = (r == 1 && badRow != null) ? badRow : codeWords[(id >> 2 * (5 - r)) & 3];
                int rr = r, cc = c;
                for (int t = 0; t < turns; t++)
                {
                    int tmp = rr;
                    rr = cc;
                    cc = 6 - tmp;
                }
                if (row[c - 1] == '1')
                    g.FillRectangle(Brushes.White, x + cc * 10, y + rr * 10, 10, 10);
            }
    }

    // An Aztec code inside a black square frame with a white gap.
    static void DrawAztec(Graphics g, string text, int x, int y)
    {
        var writer = new BarcodeWriter { Format = BarcodeFormat.AZTEC, Options = new EncodingOptions { Width = 100, Height = 100, Margin = 0 } };
        g.FillRectangle(Brushes.Black, x, y, 140, 140);
        g.FillRectangle(Brushes.White, x + 10, y + 10, 120, 120);
        g.DrawImage(writer.Write(text), x + 20, y + 20, 100, 100);
    }

    static string Save(Bitmap bmp, ImageFormat format)
    {
        string fileName = Path.GetTempFileName() + "." + format;
        bmp.Save(fileName, format);
        return fileName;
    }

    static string Ids(List<Marker> markers)
    {
        return string.Join(",", markers.Select(m => m.Id).OrderBy(id => id));
    }

    static Bitmap TwoMarkers()
    {
        return Page(g => { DrawMarker(g, 5, 40, 40); DrawMarker(g, 1000, 250, 150, 1); });
    }

    [Fact]
    public void FindsGridMarkersInGrayAndColourImages()
    {
        Assert.Equal("1000,5", Ids(MarkerDetector.FindMarkers(new Image<Gray, byte>(TwoMarkers()), false)));
        Assert.Equal("1000,5", Ids(MarkerDetector.FindMarkers(new Image<Bgr, byte>(TwoMarkers()), false)));
    }

    [Fact]
    public void FindsAztecText()
    {
        var frame = new Image<Gray, byte>(Page(g => DrawAztec(g, "hello aztec", 100, 60)));
        Assert.Equal("hello aztec", Ids(MarkerDetector.FindMarkers(frame, true)));
    }

    [Fact]
    public void FindsMarkersInFiles()
    {
        // Cells of 4 px, too small to read at half size.
        Assert.Equal("1000,5", Ids(MarkerDetector.FindMarkers(Save(new Bitmap(TwoMarkers(), 160, 120), ImageFormat.Png), 0, false)));
        // The JPEG is decoded at 5/8 to fit 256 px; the PNG, no JPEG, is read at full size.
        var jpeg = MarkerDetector.FindMarkers(Save(TwoMarkers(), ImageFormat.Jpeg), 1, false);
        Assert.Equal("1000,5", Ids(jpeg));
        Assert.InRange(jpeg.Single(m => m.Id == "5").Points[0].X, 24, 26);
        var png = MarkerDetector.FindMarkers(Save(TwoMarkers(), ImageFormat.Png), 2, false);
        Assert.Equal("1000,5", Ids(png));
        Assert.InRange(png.Single(m => m.Id == "5").Points[0].X, 39, 41);
        Assert.Equal("5", MarkerDetector.FindFirstMarker(Save(Page(g => DrawMarker(g, 5, 40, 40)), ImageFormat.Png), 0, false));
    }

    [Fact]
    public void CornersStartAtTheMarkersTopLeftClockwise()
    {
        var square = new[] { new Point(100, 100), new Point(169, 100), new Point(169, 169), new Point(100, 169) };
        for (int turns = 0; turns < 4; turns++)
        {
            var markers = MarkerDetector.FindMarkers(new Image<Gray, byte>(Page(g => DrawMarker(g, 613, 100, 100, turns))), false);
            Assert.Equal("613", Ids(markers));
            var expected = MarkerDetector.ShiftLeft(square, turns).ToList();
            for (int i = 0; i < 4; i++)
                Assert.True((markers[0].Points[i] - expected[i].ToVector2()).LengthSquared() <= 4, "turns " + turns + ", corner " + i);
        }
    }

    [Fact]
    public void ReportsEachIdOnceAndStopsOnFirst()
    {
        var frame = new Image<Gray, byte>(Page(g => { DrawMarker(g, 7, 20, 20); DrawMarker(g, 7, 200, 20); DrawMarker(g, 9, 100, 180); }));
        Assert.Equal("7,9", Ids(MarkerDetector.FindMarkers(frame, false)));
        Assert.Single(MarkerDetector.FindMarkers(frame, false, true));
    }

    [Fact]
    public void IgnoresWhatIsNoMarker()
    {
        var frame = new Image<Gray, byte>(Page(g => { g.FillRectangle(Brushes.Black, 20, 20, 70, 70); DrawMarker(g, 0, 200, 100, 0, "11000"); DrawMarker(g, 5, 300, 200); g.FillRectangle(Brushes.White, 330, 200, 10, 10); }));
        Assert.Empty(MarkerDetector.FindMarkers(frame, false));
        string notAnImage = Path.GetTempFileName();
        File.WriteAllText(notAnImage, "no image");
        foreach (int useThumbnail in new[] { 0, 1 })
        {
            Assert.Empty(MarkerDetector.FindMarkers(notAnImage, useThumbnail, false));
            Assert.Equal("", MarkerDetector.FindFirstMarker(notAnImage + ".missing", useThumbnail, false));
        }
    }

    [Fact]
    public void ThumbnailsKeepTheProportions()
    {
        using (var thumbnail = Thumbnail.GetThumbnailImage(Save(new Bitmap(4000, 3000), ImageFormat.Png), new Size(512, 512)))
            Assert.Equal(new Size(512, 384), thumbnail.Size);
        Assert.Equal(new Size(256, 512), Thumbnail.AdaptProportionalSize(new Size(512, 512), new Size(1000, 2000)));
        Assert.Equal(new Size(50, 100), Thumbnail.AdaptProportionalSize(new Size(512, 512), new Size(50, 100)));
        Assert.Equal(Size.Empty, Thumbnail.AdaptProportionalSize(new Size(0, 512), new Size(100, 50)));
    }

    [Fact]
    public void ShiftLeftWrapsNegativeShifts()
    {
        Assert.Equal(3, MarkerDetector.MathMod(-1, 4));
        Assert.Equal("dabc", string.Concat(MarkerDetector.ShiftLeft("abcd".ToList(), -1)));
    }
}
