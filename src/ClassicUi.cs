/*
 * Supplies the shared look for the window's controls. Classic holds the gray face, navy and text
 * colors, and builds Tahoma fonts, buttons, labels and group boxes preset to that look. TitlePanel
 * paints the blue banner with a raised icon badge and the product name. It makes its bitmap and
 * two fonts once and frees them when disposed, so each paint allocates only the gradient brush.
 */
namespace ChatOtp;

using System.Drawing.Drawing2D;

internal static class Classic {
    public static readonly Color Face = Color.FromArgb(212, 208, 200);
    public static readonly Color Navy = Color.FromArgb(11, 37, 101);
    public static readonly Color GrayText = Color.FromArgb(78, 77, 74);

    /// <summary>
    /// Returns a new Font on every call, so the caller owns it and must dispose it, as TitlePanel
    /// does with its two fonts.
    /// </summary>
    public static Font Font(float size = 9F, FontStyle style = FontStyle.Regular)
        => new("Tahoma", size, style);

    public static Button Button(string caption) => new() {
        Text = caption,
        FlatStyle = FlatStyle.Standard,
        UseVisualStyleBackColor = false,
        BackColor = Face,
        Height = 30
    };

    public static Label Label(string text, Font? font = null) => new() {
        Text = text,
        Font = font,
        AutoSize = true,
        TextAlign = ContentAlignment.MiddleLeft
    };

    public static GroupBox Group(string title) => new() {
        Text = title,
        Dock = DockStyle.Fill,
        Padding = new Padding(9, 8, 9, 9),
        FlatStyle = FlatStyle.Standard
    };
}

internal sealed class TitlePanel : Panel {
    readonly Bitmap icon = SystemIcons.Application.ToBitmap();
    readonly Font title = Classic.Font(18, FontStyle.Bold);
    readonly Font caption = Classic.Font();

    public TitlePanel() {
        Dock = DockStyle.Fill;
        Margin = new Padding(0, 0, 0, 10);
        DoubleBuffered = true;
        AccessibleName = "ChatOTP Private Messenger";
    }

    protected override void OnPaint(PaintEventArgs e) {
        // A LinearGradientBrush cannot be built over an empty rectangle, so painting is skipped
        // while the panel has no area.
        if (ClientSize.Width == 0 || ClientSize.Height == 0) return;
        using var blue = new LinearGradientBrush(ClientRectangle,
            Classic.Navy, Color.FromArgb(55, 113, 163), LinearGradientMode.Horizontal);
        e.Graphics.FillRectangle(blue, ClientRectangle);
        // Centers the 43-pixel badge vertically: with a height of 70 it starts at y 13, and both
        // text lines are placed relative to its top.
        var badge = new Rectangle(14, (Height - 43) / 2, 43, 43);
        e.Graphics.FillRectangle(SystemBrushes.Control, badge);
        ControlPaint.DrawBorder3D(e.Graphics, badge, Border3DStyle.RaisedInner);
        e.Graphics.DrawImage(icon, badge.X + 5, badge.Y + 5, 32, 32);
        TextRenderer.DrawText(e.Graphics, "ChatOTP", title, new Point(69, badge.Y - 2), Color.White);
        TextRenderer.DrawText(e.Graphics, "Private Messenger", caption,
            new Point(71, badge.Y + 29), Color.FromArgb(216, 230, 247));
    }

    protected override void Dispose(bool disposing) {
        if (disposing) { icon.Dispose(); title.Dispose(); caption.Dispose(); }
        base.Dispose(disposing);
    }
}
