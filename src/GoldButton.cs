/*
 * Draws a custom primary action button. The mouse, enabled, text and key handlers track hover and
 * pressed state and call for a repaint, and OnPaint draws everything from that state. An enabled
 * button gets a rounded capsule with a layered glow, a gradient fill, a top sheen and an edge
 * line. A disabled one gets a flat fill with no glow. SetPulse only stores the glow level, so a
 * new value shows on the next repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ValsaLor;

/// <summary>
/// The launcher's signature control: a luminous dodger-blue action capsule for
/// the primary action (PLAY). Ice-blue outer bloom + lit fill + emboss, pulsing
/// while the client runs.
/// </summary>
internal sealed class GoldButton : Control
{
    private bool hover, down;
    private float pulse;

    internal GoldButton()
    {
        // The whole face is drawn by hand: ResizeRedraw is needed because the capsule rectangle
        // comes from Width and Height, and SupportsTransparentBackColor is what lets the next line
        // set a transparent background.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    internal void SetPulse(float value) => pulse = value;
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the pressed state, so the one-pixel press offset does not stick when the
    /// mouse is released outside.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Space or Enter raises Click directly, so the button works from the keyboard once it has
        // focus.
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) OnClick(EventArgs.Empty);
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Insets 8 px on the left and top and 9 px on the right and bottom, for example x 8 to 91
        // on a 100 px wide button. The widest glow pen (14 px) reaches 7 px past the path.
        var r = new RectangleF(8f, 8f, Width - 17f, Height - 17f);   // room for the bloom on every side
        if (down) r.Offset(0f, 1f);
        using var path = Gfx.Round(r, 4f);                 // a tasteful corner softening, not a pill

        if (Enabled)
        {
            // Hover gives full glow; otherwise a pulse of 0 to 1 maps to 0.45 to 0.8.
            float p = hover ? 1f : 0.45f + 0.35f * pulse;
            // outer bloom — layered pre-blended blue round halos
            for (int i = 7; i >= 1; i--)
            {
                // Alpha rises as the pen narrows, from 18·p at i=7 to 54·p at i=1. The widest,
                // faintest ring is drawn first and brighter, thinner rings go on top.
                int a = (int)(p * (12 + (8 - i) * 6));
                using var glow = new Pen(Color.FromArgb(a, 0, 0xCC, 0xFF), i * 2f);
                g.DrawPath(glow, path);
            }
            // luminous lit fill
            var fillTop = hover ? Color.FromArgb(0x28, 0xCD, 0xF0) : Brand.Cyan;
            var fillBot = Brand.Blue2;
            using var fill = new LinearGradientBrush(Rectangle.Round(r), fillTop, fillBot, 90f);
            fill.InterpolationColors = new ColorBlend {
                Colors = new[] { fillTop, Color.FromArgb(0x00, 0x93, 0xB2), Color.FromArgb(0x00, 0x68, 0x8C) },
                Positions = new[] { 0f, 0.55f, 1f },
            };
            g.FillPath(fill, path);
            // soft inner highlight along the top half
            using var sheen = new LinearGradientBrush(Rectangle.Round(r),
                Color.FromArgb(70, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f);
            using var hi = Gfx.Round(new RectangleF(r.X + 1, r.Y + 1, r.Width - 2, r.Height * 0.45f), 3f);
            g.FillPath(sheen, hi);
            // hairline top-light edge
            using var edge = new Pen(Color.FromArgb(200, 0x68, 0xCC, 0xEF), 1.2f);
            g.DrawPath(edge, path);
        }
        else
        {
            using var fill = new SolidBrush(Color.FromArgb(40, 62, 82));
            g.FillPath(fill, path);
            using var edge = new Pen(Color.FromArgb(90, 82, 116, 154), 1f);
            g.DrawPath(edge, path);
        }

        // Text longer than eight characters drops from 22 to 13 points so it fits.
        using var f = Brand.Display(Text.Length > 8 ? 13f : 22f);
        TextRenderer.DrawText(g, Text, f, Rectangle.Round(r), Enabled ? Color.White : Color.FromArgb(160, 180, 200),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
