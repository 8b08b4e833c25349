/*
 * A round speed-limit sign. Show stores the limit, hides the control when there is none and sets
 * its accessible name. Painting draws a white disc with a red ring and the number in bold.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dratarel.SNav.WinForms;

/// <summary>The posted speed limit: a round sign with the number, shown only with a limit.</summary>
public class SNavLimitBadge : Control
{
    public SNavLimitBadge()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Size = new Size(52, 52);
        Margin = new Padding(0, 0, 12, 0);
    }

    public int? Badge { get; private set; }

    public void Show(int? kmh, SNavTexts texts)
    {
        Badge = kmh;
        Visible = kmh is not null;
        // Screen readers get the host's wording from SNavTexts; with no limit, the accessible name
        // is cleared.
        AccessibleName = kmh is int v ? texts.SpeedLimit(v) : null;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Badge is not int kmh) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // One pixel of slack on each side keeps the anti-aliased edge inside the control. The ring
        // is a ninth of the diameter, so the default 52 px gives d = 50 and a ring of about 5.6
        // px.
        float d = Math.Min(Width, Height) - 2, ring = d / 9;
        using var red = new Pen(Color.FromArgb(220, 38, 38), ring);
        g.FillEllipse(Brushes.White, 1, 1, d, d);
        g.DrawEllipse(red, 1 + ring / 2, 1 + ring / 2, d - ring, d - ring);
        // Limits of three digits get a smaller font so they fit the disc: at d = 50, the font is
        // about 14.7 px for 100 against 19.2 px for 50.
        using var font = new Font(Font.FontFamily, d / (kmh >= 100 ? 3.4f : 2.6f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(kmh.ToString(), font, Brushes.Black, new RectangleF(1, 1, d, d), format);
    }
}
