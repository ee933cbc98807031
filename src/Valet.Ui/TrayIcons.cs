/*
 * Draws 32-pixel tray icons from the program's own icon. Working shows it in full colour and any
 * other state shows it faded; Paused adds two yellow bars. Any state except Off can also get a
 * rounded badge with a count or a question mark. Get makes a key from the state and the badge text
 * and only redraws through Make when that key changes. The class owns the base bitmap and the
 * current icon, and Dispose releases both.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Valet.Ui;

/// <summary>The app's icon with a small badge: the number of files handled today, or a question mark while something waits for an answer.</summary>
public sealed class TrayIcons : IDisposable
{
    /// <summary>
    /// Values for Get's state: only Working is drawn unfaded, only Paused gets bars, and Off never
    /// gets a badge.
    /// </summary>
    public const int Working = 0, Paused = 1, Off = 2;

    private readonly Bitmap _base;
    private string _shape = "";
    private Icon? _icon;

    public TrayIcons()
    {
        try
        {
            // A null result or any exception falls back to the generic application icon.
            using var old = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
            _base = new Icon(old, 32, 32).ToBitmap();
        }
        catch { _base = SystemIcons.Application.ToBitmap(); }
    }

    /// <summary>Which icon to show and what the number on it says. Rebuilt only when one of those changes.</summary>
    public Icon Get(int state, long today, bool asking)
    {
        // Asking wins over the count. For example, today 0 gives no badge, 7 gives "7", and 130
        // gives "99+".
        var badge = asking ? "?" : today <= 0 ? "" : today > 99 ? "99+" : today.ToString();
        // A key such as "1:99+"; an equal key with an icon present returns the same Icon object.
        var shape = state + ":" + badge;
        if (shape == _shape && _icon != null) return _icon;

        var made = Make(state, badge, asking);
        // The previously returned Icon is disposed here, so callers should not keep using it once
        // the key has changed.
        _icon?.Dispose();
        _shape = shape;
        return _icon = made;
    }

    private Icon Make(int state, string badge, bool asking)
    {
        using var bmp = new Bitmap(32, 32, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.Clear(Color.Transparent);

            if (state == Working)
                g.DrawImage(_base, new Rectangle(0, 0, 32, 32));
            else
            {
                // Greyed rather than crossed out: at 16px a cross reads as "closed", and paused isn't what "off" means.
                var cm = new ColorMatrix { Matrix33 = 0.38f };
                using var attrs = new ImageAttributes();
                attrs.SetColorMatrix(cm);
                g.DrawImage(_base, new Rectangle(0, 0, 32, 32), 0, 0, 32, 32, GraphicsUnit.Pixel, attrs);
            }

            if (state == Paused)
            {
                using var yellow = new SolidBrush(Color.FromArgb(240, 180, 41));
                g.FillRectangle(yellow, 9, 8, 5, 16);
                g.FillRectangle(yellow, 18, 8, 5, 16);
            }

            if (badge.Length > 0 && state != Off)
            {
                // The badge grows with its text, so "7" is round and "130" isn't cut off.
                var w = badge.Length == 1 ? 15f : badge.Length == 2 ? 20f : 25f;
                // The badge is anchored to the bottom-right corner. For "99+", w = 25 gives a
                // rectangle from x 7 to 32, from y 17 to 32.
                var r = new RectangleF(32 - w, 17, w, 15);
                using var fill = new SolidBrush(asking ? Color.FromArgb(240, 180, 41) : Color.FromArgb(47, 109, 181));
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // Two half-circle arcs 10 wide, joined by the closed figure, make a pill
                    // shape; at width 15 it is almost round.
                    path.AddArc(r.X, r.Y, 10, r.Height, 90, 180);
                    path.AddArc(r.Right - 10, r.Y, 10, r.Height, 270, 180);
                    path.CloseFigure();
                    g.FillPath(fill, path);
                }
                // Three characters get the smaller font so they fit in 25 pixels.
                using var font = new Font("Segoe UI", badge.Length > 2 ? 8.5f : 10.5f, FontStyle.Bold, GraphicsUnit.Pixel);
                using var ink = new SolidBrush(asking ? Color.Black : Color.White);
                using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(badge, font, ink, new RectangleF(r.X, r.Y, r.Width, r.Height + 1), sf);
            }
        }
        // GetHicon creates an unmanaged handle. Clone gives an Icon that is independent of it, so
        // the handle can be destroyed right away.
        var h = bmp.GetHicon();
        try { return (Icon)Icon.FromHandle(h).Clone(); }
        finally { DestroyIcon(h); }
    }

    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);

    public void Dispose()
    {
        _icon?.Dispose();
        _base.Dispose();
    }
}
