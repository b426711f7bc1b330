using System.Drawing;
using System.Windows.Forms;

namespace ValsaLor;

/// <summary>
/// Quiet secondary utility button, subordinate to the GoldButton primary.
/// </summary>
internal sealed class GhostButton : Button
{
    internal GhostButton(string text)
    {
        Text = text;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor    = Brand.Cyan;
        FlatAppearance.MouseOverBackColor = Brand.Blue;
        // Pressed reads as committed: the fill steps up to the full accent.
        FlatAppearance.MouseDownBackColor = Brand.Blue2;
        BackColor = Color.FromArgb(0x07, 0x28, 0x3E);
        ForeColor = Color.White;
        Font      = Brand.Body(9f, FontStyle.Bold);
        Cursor    = Cursors.Hand;
        AutoSize  = true;
        Padding   = new Padding(10, 3, 10, 3);
        // Without this the visual-style background replaces BackColor. AutoSize grows the button
        // to fit the text plus the 10px/3px padding.
        UseVisualStyleBackColor = false;
    }
}
