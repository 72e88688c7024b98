/*
 * Renders a list of layout nodes onto a GDI+ Graphics. Draw scales the canvas once, walks the
 * nodes in list order so later nodes paint over earlier ones, and picks a shape by each node's
 * Kind, sending the text-bearing kinds through Write. ColorOf turns "#rrggbb" strings into opaque
 * colours, and the local C dims them for disabled nodes. The transform is reset to identity at the
 * end.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using Bratadex.Design;

namespace Bratadex;

/// <summary>
/// Draws the nodes that Scene.Build lays out, in order, each from its own fields.
/// </summary>
internal static class PaintScene
{
    /// <summary>
    /// Arial is on every Windows, and Linux maps it to a font of the same widths.
    /// </summary>
    public static readonly FontFamily Face = new("Arial");

    /// <summary>
    /// Drops the first character, parses the rest as hex and forces alpha to 255: "#ff8000" gives
    /// 255, 128, 0, fully opaque. A string that is not hex throws FormatException.
    /// </summary>
    public static Color ColorOf(string hex) => Color.FromArgb(255, Color.FromArgb(int.Parse(hex.Substring(1), NumberStyles.HexNumber)));

    public static void Draw(Graphics g, IEnumerable<Node> nodes, float scale)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.AntiAlias;
        // Nodes are in 96-DPI design units, so every coordinate below stays in those units and
        // this one transform maps them to pixels, for example 1.5 at 144 DPI.
        g.ScaleTransform(scale, scale);
        foreach (var n in nodes)
        {
            var r = new RectangleF(n.X, n.Y, n.W, n.H);
            // A disabled control is drawn dimmed.
            Color C(string hex) => Color.FromArgb(n.Enabled ? 255 : 110, ColorOf(hex));
            switch (n.Kind)
            {
                // A Kind that matches no case draws nothing.
                case "box" or "rect": using (var fill = new SolidBrush(C(n.Fill))) g.FillRectangle(fill, r); break;
                case "input":
                    using (var fill = new SolidBrush(C(n.Fill))) g.FillRectangle(fill, r);
                    using (var frame = new Pen(C(Scene.Border))) g.DrawRectangle(frame, n.X, n.Y, n.W, n.H);
                    break;
                case "text": Write(g, n, r, C(n.Ink)); break;
                case "button":
                    using (var fill = new SolidBrush(C(n.Fill))) g.FillRectangle(fill, r);
                    Write(g, n, r, C(n.Ink), "center"); break;
                case "toggle":
                    // A switch: the track in Fill, the knob in Ink, at the right when on.
                    using (var track = new GraphicsPath())
                    using (var fill = new SolidBrush(C(n.Fill)))
                    using (var knob = new SolidBrush(C(n.Ink)))
                    {
                        // Two half-circles of diameter H, the left one sweeping from 90 to 270
                        // degrees and the right one from 270 round to 90, are joined by
                        // CloseFigure into a pill shape.
                        track.AddArc(n.X, n.Y, n.H, n.H, 90, 180); track.AddArc(n.X + n.W - n.H, n.Y, n.H, n.H, 270, 180); track.CloseFigure();
                        g.FillPath(fill, track);
                        // Bold serves as the on flag here. The knob is inset by 4 on every side,
                        // so a track 24 high gets a knob 16 across.
                        g.FillEllipse(knob, (n.Bold ? n.X + n.W - n.H : n.X) + 4, n.Y + 4, n.H - 8, n.H - 8);
                    }
                    break;
                case "dot": using (var fill = new SolidBrush(C(n.Fill))) g.FillEllipse(fill, r); break;
                case "power":
                    using (var fill = new SolidBrush(C(n.Fill))) g.FillEllipse(fill, r);
                    // The stroke is a twentieth of the width, so a node 100 wide gets a 5-unit
                    // pen.
                    using (var ink = new Pen(C(n.Ink), n.W / 20) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        var sign = RectangleF.Inflate(r, -n.W * 0.32f, -n.H * 0.32f);
                        // The arc starts at -60 degrees and sweeps 300, leaving a 60-degree gap
                        // centred on the top for the vertical stroke below.
                        g.DrawArc(ink, sign, -60, 300);
                        g.DrawLine(ink, n.X + n.W / 2, sign.Top - n.H * 0.05f, n.X + n.W / 2, n.Y + n.H / 2);
                    }
                    break;
                case "globe":
                    using (var ink = new Pen(C(n.Ink), 2))
                    {
                        // The inner ellipse is narrowed by 30% of the width on each side to form a
                        // meridian, and the line drawn next is the equator.
                        g.DrawEllipse(ink, r); g.DrawEllipse(ink, RectangleF.Inflate(r, -n.W * 0.3f, 0));
                        g.DrawLine(ink, n.X, n.Y + n.H / 2, n.X + n.W, n.Y + n.H / 2);
                    }
                    break;
            }
        }
        g.ResetTransform();
    }

    /// <summary>
    /// Text is wrapped and clipped to its node's bounds.
    /// </summary>
    static void Write(Graphics g, Node n, RectangleF r, Color ink, string? align = null)
    {
        // The size is in pixels, which the scale transform turns into design units like the node's
        // bounds.
        using var font = new Font(Face, n.Size, n.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(ink);
        // A non-null align overrides the node's own Align, and any value other than "center"
        // aligns near. The text is always centred vertically.
        using var format = new StringFormat { Alignment = (align ?? n.Align) == "center" ? StringAlignment.Center : StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord };
        g.DrawString(n.Text, font, brush, r, format);
    }
}
