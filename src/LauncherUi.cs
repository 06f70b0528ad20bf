/*
 * Holds the launcher's shared UI pieces: a record of what a progress display shows, a button
 * model, a colour palette with WinForms styling helpers, and an update-progress value. The button
 * model's click goes to a position-aware handler when one is set, and to the constructor's action
 * otherwise.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Dreamland.Launcher.Pages;

namespace Dreamland.Launcher;

/// <summary>
/// Only the status text and its colour are required; the defaults stand for no side labels, no
/// fraction (null), hidden stats and "--" placeholders.
/// </summary>
public sealed record ProgressView(
    string Status,
    Color StatusColor,
    string Left = "",
    string Right = "",
    float? Fraction = null,
    bool ShowStats = false,
    string Speed = "--",
    string TimeLeft = "--",
    string Files = "0 / 0");

public sealed class SkinButton(Rectangle bounds, Action onClick)
{
    public Rectangle Bounds { get; } = bounds;
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public string? Tooltip { get; set; }
    public string? Label { get; set; }
    public string? Icon { get; set; }

    // The decoration this button is rendered with.
    public SkinButtonStyle Style { get; init; }

    // Position-aware click; when set, it is used instead of the plain
    // click handler and receives the form and the button's screen bounds.
    public Action<Form, Rectangle>? OnClickAt { get; init; }

    public void Click(Form form, Rectangle screenBounds)
    {
        // OnClickAt takes precedence, so a button given both handlers never runs the constructor's
        // onClick.
        if (OnClickAt is not null) OnClickAt(form, screenBounds);
        else onClick();
    }
}

public static class Theme
{
    public static readonly Color Background = Color.FromArgb(24, 22, 30);
    public static readonly Color Panel = Color.FromArgb(36, 33, 46);
    public static readonly Color Accent = Color.FromArgb(214, 168, 84);
    public static readonly Color Text = Color.FromArgb(232, 226, 214);
    public static readonly Color Muted = Color.FromArgb(150, 142, 128);
    public static readonly Color Border = Color.FromArgb(70, 66, 84);
    public static readonly Color Warning = Color.FromArgb(236, 110, 86);

    // Visually differentiate primary actions (orange-filled, ink text) from
    // secondary buttons (dark panel with a border, regular text).
    public static void StyleButton(Button button, string text, bool primary)
    {
        button.Text = text;
        button.FlatStyle = FlatStyle.Flat;
        // The border colour is set for both kinds of button, but with a border size of zero it
        // does not show on primary buttons.
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Border;
        button.BackColor = primary ? Accent : Panel;
        button.ForeColor = primary ? Color.FromArgb(24, 20, 14) : Text;
        // Each call assigns a new Font: 12pt for primary buttons, 9.5pt for secondary ones.
        button.Font = new Font("Segoe UI Semibold", primary ? 12f : 9.5f);
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// The checkbox is only created here; the caller still has to add it to a parent control for it
    /// to appear.
    /// </summary>
    public static CheckBox Check(string text, bool value, Point location) => new()
    {
        Text = text,
        Checked = value,
        AutoSize = true,
        ForeColor = Text,
        Location = location,
        Cursor = Cursors.Hand
    };
}

/// <summary>
/// IsBytes tells whether Done and Total count bytes; the file counts are tracked apart and default
/// to zero.
/// </summary>
public readonly record struct UpdateProgress(
    UpdateStage Stage,
    string Status,
    long Done,
    long Total,
    bool IsBytes,
    string? Log = null,
    string? CurrentFile = null,
    int FilesDone = 0,
    int FilesTotal = 0);
