using System.Windows;
using System.Windows.Media;

namespace EventLogTimesheet;

/// <summary>言語選択用の簡易な国旗アイコン（22×15）</summary>
public static class FlagHelper
{
    /// <summary>
    /// The flag's size in device-independent units; every shape below is laid out from these two
    /// values.
    /// </summary>
    private const double Width = 22, Height = 15;

    /// <summary>国コードの国旗。空や未知のコードは null（画像を隠す）。</summary>
    public static DrawingImage? GetFlag(string countryCode)
    {
        var group = new DrawingGroup();
        // The white base goes in first so later shapes paint over it; it is the ground of the JP
        // flag and the white US stripes.
        group.Children.Add(Box(Colors.White, 0, 0, Width, Height));
        switch (countryCode)
        {
            case "JP":
                group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0xBC, 0x00, 0x2D)), null,
                    new EllipseGeometry(new Point(Width / 2, Height / 2), Height * 0.3, Height * 0.3)));
                break;
            case "US":
                // 13 stripes, red first, and the blue canton over the top seven.
                double stripe = Height / 13;
                // Even i gives the seven red stripes 0, 2 … 12; each is 15/13 ≈ 1.15 high, and the
                // white gaps are the base showing through.
                for (int i = 0; i < 13; i += 2)
                    group.Children.Add(Box(Color.FromRgb(0xB2, 0x22, 0x34), 0, i * stripe, Width, stripe));
                // Added after the stripes so it covers them: 8.8 wide and seven stripes (≈ 8.08)
                // high.
                group.Children.Add(Box(Color.FromRgb(0x3C, 0x3B, 0x6E), 0, 0, Width * 0.4, stripe * 7));
                break;
            default:
                // The group built so far is discarded; callers hide the image on null.
                return null;
        }
        var image = new DrawingImage(group);
        // A frozen image cannot be changed afterwards and can be shared across threads.
        image.Freeze();
        return image;
    }

    private static GeometryDrawing Box(Color color, double x, double y, double w, double h) =>
        new GeometryDrawing(new SolidColorBrush(color), null, new RectangleGeometry(new Rect(x, y, w, h)));
}
