/*
 * Turns a badge template plus field values into a fixed-size WPF Canvas, either one badge face
 * (Render) or a full sheet of placed faces (RenderSheet, which calls Render once per placement).
 * Render takes the positioned items from BadgeLayout.Build and maps each kind to a WPF element
 * through the private element builders. It then applies size, opacity, flips, rotation, position
 * and z-order to each element. Both entry points measure and arrange their canvas before
 * returning, so the caller can show it scaled or pass it straight to SaveXps. Colors go through
 * BrushOf or Rgba, which fall back to a given default when a string is empty or does not parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CyroLin.Domain.Badges;
using CyroLin.Kiosk.Core;

namespace CyroLin.Kiosk.Services;

/// <summary>
/// バッジを「レイアウト済みの Canvas ツリー」にする共通変換（表示でも印刷でもこれを使う）。
///
/// 方針：プレビュー(Viewbox で縮小)と印刷時の差を防ぐため、持ち物は **WPF 要素** に統一。
///  - 文字 : TextBlock（改行・折返し対応）
///  - 画像 : 元ピクセル解像度のまま <see cref="AssetCache"/> から取得
///  - QR   : 既定は白背景 + 濃紺前景で生成
///  - 形状 : 角丸四角 / 楕円
/// opacity・回転・左右/上下反転・z順 を反映する。
/// </summary>
public static class BadgeRenderer
{
    /// <summary>
    /// 用紙全体（<see cref="BadgeSheet"/>）を 1 枚の Canvas にする。
    /// 用紙単位はここを通す（1 用紙 = 1 ページ）。各面を配置位置に並べ、
    /// 必要に応じて左右反転・180° 回転をかける。
    /// </summary>
    public static Canvas RenderSheet(TemplateInfo template, BadgeSheet sheet,
        IReadOnlyDictionary<string, string> values, EventInfo ev, AssetCache assets)
    {
        // Sheet size is in millimetres, like the placement offsets, and all of them are converted
        // to DIPs before use.
        var sheetWDip = BadgeLayout.MmToDip(sheet.WidthMm);
        var sheetHDip = BadgeLayout.MmToDip(sheet.HeightMm);

        var sheetCanvas = new Canvas
        {
            Width = sheetWDip,
            Height = sheetHDip,
            ClipToBounds = true,
            SnapsToDevicePixels = true,
            Background = Brushes.White,   // 配置の隙間 = 印刷される白
        };

        foreach (var pl in sheet.Placements)
        {
            // Each placement renders its own face into a fresh Canvas, so one Canvas is never
            // added to two parents.
            var page = Render(template, values, ev, assets, pl.Page);

            var tg = new TransformGroup();
            if (pl.Mirror) tg.Children.Add(new ScaleTransform(-1, 1));     // 左右反転
            if (pl.Rotate180) tg.Children.Add(new RotateTransform(180));  // 180° 回転
            if (tg.Children.Count > 0)
            {
                // Transforms pivot on the face centre so a mirrored or turned face stays in its
                // slot; with the default top-left origin, a -1 X scale would draw the face to the
                // left of pl.X.
                page.RenderTransformOrigin = new Point(0.5, 0.5);
                page.RenderTransform = tg;
            }

            Canvas.SetLeft(page, BadgeLayout.MmToDip(pl.X));
            Canvas.SetTop(page, BadgeLayout.MmToDip(pl.Y));
            sheetCanvas.Children.Add(page);
        }

        // 表示も印刷も同じ寸法に確定させてから、呼び出し側に返す。
        sheetCanvas.Measure(new Size(sheetWDip, sheetHDip));
        sheetCanvas.Arrange(new Rect(0, 0, sheetWDip, sheetHDip));
        sheetCanvas.UpdateLayout();
        return sheetCanvas;
    }

    public static Canvas Render(TemplateInfo template, IReadOnlyDictionary<string, string> values,
        EventInfo ev, AssetCache assets, int pageNo = 1)
    {
        var wDip = BadgeLayout.MmToDip(template.WidthMm);
        var hDip = BadgeLayout.MmToDip(template.HeightMm);
        var design = template.Design;
        // The background is chosen by page number, so different pages of the same template can
        // have different backgrounds.
        var bg = design.BackgroundFor(pageNo); // 面の背景

        var root = new Canvas
        {
            Width = wDip,
            Height = hDip,
            ClipToBounds = true,          // バッジ外形より外は出さない
            SnapsToDevicePixels = true,
            Background = BrushOf(bg.Color, Brushes.White),
        };

        // A reference such as "asset:12" yields asset id 12, the text after the six-character
        // prefix; any other form, a non-numeric id or an asset the cache lacks leaves the plain
        // color background.
        if (!string.IsNullOrEmpty(bg.Image) && bg.Image.StartsWith("asset:") &&
            int.TryParse(bg.Image.AsSpan(6), out var bgAssetId))
        {
            var imgSrc = assets.Get(bgAssetId);
            if (imgSrc != null)
                root.Background = new ImageBrush(imgSrc) { Stretch = Stretch.UniformToFill };
        }

        foreach (var item in BadgeLayout.Build(template, values, ev, pageNo))
        {
            var el = item.Element;
            // Kinds without a builder map to null and are skipped below, as is a QR item with no
            // data.
            FrameworkElement? v = item.Kind switch
            {
                BadgeLayout.ItemKind.Text => TextElement(item),
                BadgeLayout.ItemKind.Image => ImageElement(item, assets),
                BadgeLayout.ItemKind.Qr => QrElement(item),
                BadgeLayout.ItemKind.Shape => ShapeElement(item),
                _ => null,
            };
            if (v is null) continue;

            // The 0.1 DIP floor keeps zero or negative layout sizes from giving a collapsed
            // element.
            v.Width = Math.Max(0.1, item.W);
            v.Height = Math.Max(0.1, item.H);
            // Opacity is only set when the element specifies one; otherwise the element stays
            // fully opaque.
            if (el.Opacity is { } op) v.Opacity = (double)op;

            // 左右/上下反転（画像のみ）・回転（中心基準）
            var tf = new TransformGroup();
            // Flipping applies only to "image" elements, while rotation below applies to every
            // kind; the scale is added first, so a flipped image is rotated afterwards.
            if (el.Type == "image")
            {
                if (el.FlipH || el.FlipV)
                    tf.Children.Add(new ScaleTransform(el.FlipH ? -1 : 1, el.FlipV ? -1 : 1));
            }
            if (el.Rotation != 0) tf.Children.Add(new RotateTransform((double)el.Rotation));
            if (tf.Children.Count > 0)
            {
                v.RenderTransformOrigin = new Point(0.5, 0.5);
                v.RenderTransform = tf;
            }

            Canvas.SetLeft(v, item.X);
            Canvas.SetTop(v, item.Y);
            // Z only orders siblings inside this face canvas.
            Panel.SetZIndex(v, el.Z);
            root.Children.Add(v);
        }

        // 枠線（最前面）
        if (design.Border.Width > 0)
        {
            var cutLine = new Rectangle
            {
                Width = wDip,
                Height = hDip,
                Stroke = BrushOf(design.Border.Color, Brushes.Black),
                StrokeThickness = BadgeLayout.MmToDip(design.Border.Width),
                IsHitTestVisible = false,
            };
            // 10000 keeps the cut line above any item whose Z is lower, and hit testing is off so
            // the line never takes clicks on the preview.
            Panel.SetZIndex(cutLine, 10000);
            root.Children.Add(cutLine);
        }

        // Layout is forced here because the canvas is not hosted in a window; without it, printing
        // or writing the detached canvas would meet unarranged children.
        root.Measure(new Size(wDip, hDip));
        root.Arrange(new Rect(0, 0, wDip, hDip));
        root.UpdateLayout();
        return root;
    }

    static FrameworkElement? TextElement(BadgeLayout.Item item)
    {
        var el = item.Element;
        // The requested font comes first, then the fallbacks. Weight is clamped to 100–950, and a
        // LineHeight of zero or less becomes 1.15 times the font size, with BlockLineHeight making
        // every line exactly that tall.
        var tb = new TextBlock
        {
            Text = item.Text ?? "",
            FontFamily = new FontFamily((el.Font ?? "Segoe UI") + ", Segoe UI Variable Display, Segoe UI"),
            FontSize = Math.Max(1, BadgeLayout.PtToDip(el.Size)),
            FontWeight = FontWeight.FromOpenTypeWeight(Math.Clamp(el.Weight, 100, 950)),
            FontStyle = el.Italic ? FontStyles.Italic : FontStyles.Normal,
            Foreground = BrushOf(el.Color, Brushes.Black),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = (el.Align ?? "left") switch
            {
                "center" => TextAlignment.Center,
                "right" => TextAlignment.Right,
                "justify" => TextAlignment.Justify,
                _ => TextAlignment.Left,
            },
            LineHeight = Math.Max(1, BadgeLayout.PtToDip(el.Size) * (double)(el.LineHeight <= 0 ? 1.15m : el.LineHeight)),
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            VerticalAlignment = (el.Valign ?? "middle") switch
            {
                "top" => VerticalAlignment.Top,
                "bottom" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Center,
            },
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        if (el.Underline) tb.TextDecorations = TextDecorations.Underline;
        // Letter spacing of 2 or more is approximated with an expanded stretch; smaller values
        // have no effect.
        if (el.LetterSpacing >= 2) tb.FontStretch = FontStretches.Expanded; // WPFの概算（字間拡張）

        var padDip = BadgeLayout.MmToDip(el.Padding);
        var border = new Border
        {
            Padding = new Thickness(padDip),
            Background = string.IsNullOrEmpty(el.Bg) ? Brushes.Transparent : BrushOf(el.Bg, Brushes.Transparent),
            Child = tb,
            ClipToBounds = true, // オーバーフローは枠内に見切れる（印刷はみ出し防止）
        };

        // Padding is removed from both sides before fitting: a 200 DIP wide item with 10 DIP
        // padding gives the text 180 DIP.
        if (el.AutoShrink)
            ShrinkToFit(tb, Math.Max(1, item.W - 2 * padDip), Math.Max(1, item.H - 2 * padDip));

        return border;
    }

    /// <summary>既定サイズのテキストが収まらないとき、枠内に入るまで文字を縮める（下限つき）。</summary>
    static void ShrinkToFit(TextBlock tb, double w, double h)
    {
        // Starting from a 20 DIP font the floor is 9 DIP; each pass multiplies by 0.94, so 13
        // passes reach 8.95 and the loop stops well before the 40-pass guard.
        var minSize = tb.FontSize * 0.45;   // 元の45%まで
        for (int guard = 0; guard < 40; guard++)
        {
            // Height is unbounded so the text wraps by width alone, and the height that results is
            // compared with the box.
            tb.Measure(new Size(w, double.PositiveInfinity));
            // The 0.5 DIP tolerance absorbs rounding, so text that fits almost exactly is not
            // shrunk.
            var tooWide = tb.DesiredSize.Width > w + 0.5;
            var tooTall = tb.DesiredSize.Height > h + 0.5;
            if (!tooWide && !tooTall) break;
            if (tb.FontSize <= minSize) break;
            tb.FontSize *= 0.94;
            // Line height shrinks by the same factor to keep the line spacing in proportion.
            tb.LineHeight *= 0.94;
        }
    }

    static FrameworkElement? ImageElement(BadgeLayout.Item item, AssetCache assets)
    {
        var el = item.Element;
        var src = assets.Get(item.AssetId);
        // A missing asset still returns an empty transparent element, so the item keeps its size
        // and place.
        if (src is null) return new Border { Background = Brushes.Transparent };

        // 切り抜き（ビットマップのみ、範囲は % 指定）
        if (el.Crop is { } crop && (crop.W < 100 || crop.H < 100))
        {
            // Cropping happens only when width or height is under 100 percent, and only for bitmap
            // sources; other sources are shown uncropped.
            if (src is BitmapSource bs)
            {
                // Percentages map to pixels: on a 400 px wide image, X 25 and W 50 give cx 100 and
                // cw 200.
                var cx = (int)Math.Round(bs.PixelWidth * (double)crop.X / 100);
                var cy = (int)Math.Round(bs.PixelHeight * (double)crop.Y / 100);
                var cw = (int)Math.Round(bs.PixelWidth * (double)crop.W / 100);
                var ch = (int)Math.Round(bs.PixelHeight * (double)crop.H / 100);
                // The clamps keep the rectangle inside the bitmap with at least one pixel each
                // way.
                cx = Math.Clamp(cx, 0, Math.Max(0, bs.PixelWidth - 1));
                cy = Math.Clamp(cy, 0, Math.Max(0, bs.PixelHeight - 1));
                cw = Math.Clamp(cw, 1, bs.PixelWidth - cx);
                ch = Math.Clamp(ch, 1, bs.PixelHeight - cy);
                var cropped = new CroppedBitmap(bs, new Int32Rect(cx, cy, cw, ch));
                // Freezing makes the cropped bitmap read-only, so it can be shared.
                cropped.Freeze();
                src = cropped;
            }
        }

        // A missing or unknown Fit means contain, that is Uniform.
        var stretch = (el.Fit ?? "contain") switch
        {
            "cover" => Stretch.UniformToFill,
            "fill" => Stretch.Fill,
            _ => Stretch.Uniform,
        };
        var image = new Image { Source = src, Stretch = stretch };
        // 縮小・拡大時の補間は高品質に
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        // 角丸 / 円の切り抜き（形はクリップで作る）
        var border = new Border { Child = image, ClipToBounds = true };
        // A Radius of 50 or more is read as a circle, an ellipse filling the item box; below that
        // it is a corner radius in millimetres.
        if (el.Radius > 0)
        {
            var w = item.W;
            var h = item.H;
            border.Clip = el.Radius >= 50
                ? new EllipseGeometry(new Rect(0, 0, w, h))
                : new RectangleGeometry(new Rect(0, 0, w, h),
                    BadgeLayout.MmToDip(el.Radius), BadgeLayout.MmToDip(el.Radius));
        }
        return border;
    }

    static FrameworkElement? QrElement(BadgeLayout.Item item)
    {
        if (string.IsNullOrEmpty(item.QrData)) return null;   // データなし = 描かない
        var el = item.Element;
        // Missing or unknown ECC letters fall back to M.
        var ecc = (el.Ecc ?? "M").ToUpperInvariant() switch
        {
            "L" => QRCoder.QRCodeGenerator.ECCLevel.L,
            "Q" => QRCoder.QRCodeGenerator.ECCLevel.Q,
            "H" => QRCoder.QRCodeGenerator.ECCLevel.H,
            _ => QRCoder.QRCodeGenerator.ECCLevel.M,
        };
        using var gen = new QRCoder.QRCodeGenerator();
        using var data = gen.CreateQrCode(item.QrData, ecc);
        // QRCoder draws 20 pixels per module, giving a large bitmap that is then scaled down to
        // the item size.
        var png = new QRCoder.PngByteQRCode(data);
        // 前景/背景色は要素の指定（未指定なら濃紺/白）、クワイエットゾーンは Quiet > 0 のとき付ける。
        var raw = png.GetGraphic(20, Rgba(el.Fg, "#0A1733"), Rgba(el.Bg, "#FFFFFF"), (el.Quiet ?? 1) > 0);
        var qrSrc = AssetCache.Decode(raw);
        var qr = new Image { Source = qrSrc, Stretch = Stretch.Uniform };
        // Nearest-neighbour scaling keeps module edges hard instead of blurring them.
        RenderOptions.SetBitmapScalingMode(qr, BitmapScalingMode.NearestNeighbor);
        return qr;
    }

    static FrameworkElement? ShapeElement(BadgeLayout.Item item)
    {
        var el = item.Element;
        var fill = BrushOf(el.Fill, Brushes.Transparent);
        // A stroke width of zero or less means no outline brush at all.
        Brush? stroke = el.StrokeWidth > 0 ? BrushOf(el.Stroke, Brushes.Black) : null;

        // As with images, a Radius of 50 or more draws an ellipse filling the box.
        if (el.Radius >= 50)
        {
            return new Ellipse
            {
                Fill = fill,
                Stroke = stroke,
                StrokeThickness = BadgeLayout.MmToDip(el.StrokeWidth),
            };
        }
        // Otherwise a Border draws a rectangle whose corner radius is Radius in millimetres.
        return new Border
        {
            Background = fill,
            BorderBrush = stroke,
            BorderThickness = new Thickness(BadgeLayout.MmToDip(el.StrokeWidth)),
            CornerRadius = new CornerRadius(BadgeLayout.MmToDip(el.Radius)),
        };
    }

    static byte[] Rgba(string? hex, string fallback)
    {
        // An empty or unparseable color uses the fallback; the bytes are ordered R, G, B, A for
        // QRCoder's RGBA color arguments.
        var c = SvgRenderer.ParseColor(string.IsNullOrEmpty(hex) ? fallback : hex) ?? SvgRenderer.ParseColor(fallback)!.Value;
        return new[] { c.R, c.G, c.B, c.A };
    }

    // ・・・ 色 ・・・

    public static Brush BrushOf(string? color, Brush fallback)
    {
        // Blank strings and colors that fail to parse both return the fallback brush unchanged.
        if (string.IsNullOrWhiteSpace(color)) return fallback;
        var c = SvgRenderer.ParseColor(color);
        if (c is null) return fallback;
        var b = new SolidColorBrush(c.Value);
        // A frozen brush is read-only, so one brush can be shared across elements and threads.
        b.Freeze();
        return b;
    }

    // ・・・ XPS ・・・

    /// <summary>1枚分の XPS ファイルを書き出し、そのパスを返す（同名ファイルは上書き）。</summary>
    public static string SaveXps(Canvas badge, string folder, string name)
    {
        Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, name + ".xps");
        // Any existing file is deleted first, so the package holds only this write.
        if (File.Exists(path)) File.Delete(path);

        using var doc = new System.Windows.Xps.Packaging.XpsDocument(path, FileAccess.ReadWrite);
        var writer = System.Windows.Xps.Packaging.XpsDocument.CreateXpsDocumentWriter(doc);
        // The visual is written as it stands, so the canvas should already be laid out, as Render
        // and RenderSheet leave it.
        writer.Write(badge);
        return path;
    }
}
