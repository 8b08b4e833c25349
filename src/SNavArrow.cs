/*
 * A small WinForms control that paints a turn arrow in ForeColor on a transparent background. The
 * arrow is either a straight shaft with a triangular head, rotated about the centre by Angle
 * degrees, or an unrotated U-turn hook. An optional bar can run along the bottom. Stroke and head
 * scale with the smaller side of the area above the bar.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dratarel.SNav.WinForms;

/// <summary>An arrow in ForeColor turned by Angle (0 = up); a U-turn hook, a bar under it.</summary>
public class SNavArrow : Control
{
    public SNavArrow()
    {
        // ResizeRedraw repaints the control on every size change, because every dimension of the
        // drawing is derived from the size.
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        Size = new Size(34, 38);
    }

    public double Angle { get; set; }
    public bool UTurn { get; set; }
    public bool Underline { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The bar reserves 6 px of height, and the stroke is an eighth of the square side. For
        // example, the default 34×38 with a bar gives a size of 32 and a 4 px stroke.
        float bar = Underline ? 6 : 0, size = Math.Min(Width, Height - bar), w = size / 8;
        using var pen = new Pen(ForeColor, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(ForeColor);
        // Saving the state lets the bar further down be drawn without the translation and
        // rotation.
        var state = g.Save();
        g.TranslateTransform(Width / 2f, (Height - bar) / 2f);
        // In screen coordinates, positive degrees turn clockwise, so an Angle of 90 makes the
        // upward arrow point right.
        if (!UTurn) g.RotateTransform((float)Angle);
        // r keeps the round caps inside the area; in the 32 px example, r is 12 and the head is 8
        // px deep.
        float r = size / 2 - w, head = size / 4;
        if (UTurn)
        {
            // Up the right, round the top, the head pointing down on the left.
            g.DrawLines(pen, [new PointF(r / 2, r), new PointF(r / 2, -r / 3)]);
            g.DrawArc(pen, -r / 2, -r / 3 - r / 2, r, r, 0, -180);
            g.FillPolygon(brush, [new PointF(-r / 2 - head / 2, 0), new PointF(-r / 2 + head / 2, 0), new PointF(-r / 2, head)]);
        }
        else
        {
            // The shaft stops at the base of the head, so its round cap doesn't poke through the
            // tip.
            g.DrawLine(pen, 0, r, 0, -r + head);
            g.FillPolygon(brush, [new PointF(0, -r), new PointF(-head, -r + head), new PointF(head, -r + head)]);
        }
        g.Restore(state);
        // The bar spans the width minus one stroke on each side and is 3 px tall, placed near the
        // middle of the reserved 6 px.
        if (Underline) g.FillRectangle(brush, w, Height - bar / 2 - 1, Width - 2 * w, 3);
    }
}
