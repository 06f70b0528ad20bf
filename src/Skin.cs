/*
 * Builds a borderless window whose content is one fixed 1536×1024 canvas: the embedded skin image
 * comes first, then text slots, the progress bar and buttons, each placed at fixed art
 * coordinates. A uniform Viewbox scales the whole canvas to the window size. Derived windows add
 * their own controls to Art, call InitializeSkin once they are ready, and override ApplyTexts and
 * OnLanguageChosen. A language change runs ChangeLanguage, then OnLanguageChosen, then ApplyTexts.
 * A left press on bare artwork drags the window, and FitToScreen shrinks the window when it opens
 * if the screen is too small.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;

namespace Dreamland.Launcher;

/// <summary>
/// Borderless window that paints the artwork (skin.png) behind native text
/// overlays and hit areas. The artwork is a background only; the language
/// text and every label are real text over it, clicks occur only inside the
/// optical hit areas. Vector-style icons are drawn in code, not in the art.
/// </summary>
public abstract class SkinWindow : Window
{
    /// <summary>
    /// Every Rect below is in these art pixels, not window pixels; the Viewbox maps them to the
    /// real window, so the slots stay aligned with the image at any scale.
    /// </summary>
    public const double ArtWidth = 1536, ArtHeight = 1024;
    /// <summary>
    /// The default window size is 1536×0.625 = 960 by 1024×0.625 = 640, which keeps the 3:2 art
    /// aspect ratio.
    /// </summary>
    const double BaseScale = 0.625;

    public static readonly Color CreamColor = Color.FromRgb(238, 226, 200);

    public static readonly Color GoldColor = Color.FromRgb(232, 184, 96);

    public static readonly IBrush Cream = new SolidColorBrush(CreamColor);
    public static readonly IBrush Gold = new SolidColorBrush(GoldColor);
    public static readonly IBrush DimText = new SolidColorBrush(Color.FromRgb(160, 150, 130));
    public static readonly IBrush PanelBack = new SolidColorBrush(Color.FromRgb(7, 7, 7));
    public static readonly Color DarkGold = Color.FromRgb(150, 110, 50);
    public static readonly Color DeepGold = Color.FromRgb(70, 52, 26);
    public static readonly IBrush Accent = new SolidColorBrush(Color.FromRgb(214, 168, 84));
    public static readonly IBrush Warning = new SolidColorBrush(Color.FromRgb(236, 110, 86));
    public static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(150, 142, 128));
    public static readonly IBrush TextBrush = new SolidColorBrush(Color.FromRgb(232, 226, 214));
    public static readonly FontFamily SerifFont = new FontFamily("Palatino Linotype, P052, URW Palladio L, TeX Gyre Pagella, Noto Serif, DejaVu Serif");
    public static readonly FontFamily SansFont = new FontFamily("fonts:Inter#Inter, Ubuntu, Noto Sans, DejaVu Sans");

    /// <summary>
    /// Slots are (x, y, width, height) in art pixels and are only meaningful against the stretched
    /// skin image.
    /// </summary>
    protected static readonly Rect PrimarySlot = new(1112, 642, 262, 58);
    protected static readonly Rect GearSlot = new(1386, 642, 58, 58);
    protected static readonly Rect NewsBox = new(972, 196, 478, 388);
    static readonly Rect PanelTitleArea = new(990, 120, 480, 48);
    /// <summary>
    /// Both arrows sit at x 1458, right of NewsBox, which ends at 972 + 478 = 1450, so they never
    /// overlap the text box.
    /// </summary>
    protected static readonly Rect ScrollUpArrow = new(1458, 190, 32, 36);
    protected static readonly Rect ScrollDownArrow = new(1458, 530, 32, 38);
    static readonly Rect StatusArea = new(420, 644, 684, 52);
    static readonly Rect FileArea = new(232, 714, 620, 32);
    static readonly Rect BytesArea = new(860, 714, 436, 32);
    /// <summary>
    /// The bar is 29 units tall, so the corner radius of 14.5 gives it round ends; PercentArea
    /// (1176 to 1300) lies inside its span, so the percentage is drawn over the bar.
    /// </summary>
    static readonly Rect ProgressInner = new(224, 777, 1086, 29);
    static readonly Rect PercentArea = new(1176, 770, 124, 42);
    static readonly Rect SpeedArea = new(334, 830, 340, 34);
    static readonly Rect TimeArea = new(706, 830, 370, 34);
    static readonly Rect FilesArea = new(1096, 830, 360, 34);
    static readonly Rect VersionArea = new(52, 966, 400, 28);
    static readonly Rect LanguageChip = new(1206, 30, 86, 42);

    /// <summary>
    /// Derived windows add their controls here, using the same art coordinates.
    /// </summary>
    protected readonly Canvas Art;

    readonly TextBlock _panelTitle, _status, _left, _right, _percent, _speed, _time, _files, _version;
    readonly Border _bar;
    readonly SkinButton _minimize, _close, _language;
    readonly TextBlock _languageText;

    protected SkinWindow(LauncherConfig config)
    {
        // The canvas keeps the full art size whatever the window size; only the Viewbox scales it.
        Art = new Canvas { Width = ArtWidth, Height = ArtHeight };
        Title = config.ShardName + " Launcher";
        // With no system title bar, the minimize and close buttons and the background drag take
        // over the window chrome.
        SystemDecorations = SystemDecorations.None;
        CanResize = false;
        Background = Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Width = ArtWidth * BaseScale;
        Height = ArtHeight * BaseScale;
        Icon = AppIcon.Window;

        // If the embedded image is absent, the stream is null and no image is added, so overlays
        // are drawn on the plain black background. Because the image is the first child,
        // everything added later draws above it.
        using (var stream = typeof(SkinWindow).Assembly.GetManifestResourceStream("skin.png"))
        {
            if (stream != null)
                Art.Children.Add(new Image
                {
                    Source = new Bitmap(stream),
                    Width = ArtWidth,
                    Height = ArtHeight,
                    Stretch = Stretch.Fill
                });
        }

        // Title and status use fit, so a long text shrinks to one line instead of ending in an
        // ellipsis.
        _panelTitle = AddText(PanelTitleArea, 36, Gold, HorizontalAlignment.Center, FontWeight.Bold, true);
        _status = AddText(StatusArea, 36, Gold, HorizontalAlignment.Center, fit: true);
        _left = AddText(FileArea, 22, Cream, HorizontalAlignment.Left);
        _right = AddText(BytesArea, 22, Cream, HorizontalAlignment.Right);
        _speed = AddText(SpeedArea, 23, Cream, HorizontalAlignment.Left);
        _time = AddText(TimeArea, 23, Cream, HorizontalAlignment.Left);
        _files = AddText(FilesArea, 23, Cream, HorizontalAlignment.Left);
        _version = AddText(VersionArea, 19, DimText, HorizontalAlignment.Left);

        _bar = new Border
        {
            Height = ProgressInner.Height,
            CornerRadius = new CornerRadius(ProgressInner.Height / 2),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(150, 255, 240, 190)),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(255, 226, 120), 0),
                    new GradientStop(Color.FromRgb(214, 140, 18), 1)
                }
            },
            IsVisible = false,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(_bar, ProgressInner.X);
        Canvas.SetTop(_bar, ProgressInner.Y);
        Art.Children.Add(_bar);
        // Added after the bar so the percentage draws on top of it.
        _percent = AddText(PercentArea, 34, Brushes.White, HorizontalAlignment.Center);

        _minimize = AddButton(new SkinButton(new Rect(1300, 30, 58, 42), SkinButtonStyle.Chrome, Icons.Minimize()));
        _minimize.Clicked += () => WindowState = WindowState.Minimized;
        _close = AddButton(new SkinButton(new Rect(1366, 30, 58, 42), SkinButtonStyle.Close, Icons.Close()));
        _close.Clicked += Close;

        _languageText = new TextBlock
        {
            FontFamily = SansFont,
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            Foreground = Gold,
            VerticalAlignment = VerticalAlignment.Center
        };
        var languageBox = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _languageText, Icons.DropDown() }
        };
        _language = AddButton(new SkinButton(LanguageChip, SkinButtonStyle.Chrome, languageBox));
        // The language menu opens anchored to the chip itself.
        _language.Clicked += () => ShowLanguageMenu(_language);

        // Uniform stretch keeps the 3:2 ratio, so the art is never distorted.
        Content = new Viewbox { Stretch = Stretch.Uniform, Child = Art };
        Art.PointerPressed += (_, e) =>
        {
            // A drag starts only on a left press that does not land on a SkinButton or any
            // descendant of one. Presses on text boxes and scroll viewers are also left alone, so
            // selection and scrolling keep working.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
                && e.Source is not SkinButton
                && FindButton(e.Source) == null
                && e.Source is not TextBox and not ScrollViewer)
                BeginMoveDrag(e);
        };
        // Runs after opening because the window's screen is only known then.
        Opened += (_, _) => FitToScreen();
    }

    static SkinButton? FindButton(object? source)
    {
        // Walks up the visual tree, since the pressed element is often an icon or text inside a
        // button rather than the button itself.
        for (var visual = source as Visual; visual != null; visual = visual.GetVisualParent())
            if (visual is SkinButton button) return button;
        return null;
    }

    void FitToScreen()
    {
        // Falls back to the primary screen; with no screen at all, the default 960×640 size stays.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen == null) return;
        // The working area is in device pixels; ToSize with the screen scaling converts it to the
        // same units as Width and Height.
        var area = screen.WorkingArea.Size.ToSize(screen.Scaling);
        // Keeps a 4% margin. Example: a 1024×560 working area at scaling 1 gives min(0.625, 0.64,
        // 0.525) = 0.525, so the window becomes 806.4×537.6.
        var scale = Math.Min(BaseScale, Math.Min(area.Width * 0.96 / ArtWidth, area.Height * 0.96 / ArtHeight));
        // The window only ever shrinks; large screens keep the base size.
        if (scale < BaseScale)
        {
            Width = ArtWidth * scale;
            Height = ArtHeight * scale;
        }
    }

    /// <summary>
    /// Language change notification for derived windows.
    /// </summary>
    protected virtual void OnLanguageChosen(Language language) { }

    /// <summary>
    /// ApplyTexts is virtual and is not called by the base constructor, so derived windows must
    /// call this; without it the tooltips, language code and version text stay empty.
    /// </summary>
    protected void InitializeSkin() => ApplyTexts();

    /// <summary>
    /// Sets the panel title plaque, uppercased.
    /// </summary>
    protected void SetPanelTitle(string title) => _panelTitle.Text = title.ToUpperInvariant();

    /// <summary>
    /// Applies strings in the active language: tooltips, language code
    /// and version string. Reapplied after a language change.
    /// </summary>
    protected virtual void ApplyTexts()
    {
        ToolTip.SetTip(_minimize, L.Minimize);
        ToolTip.SetTip(_close, L.Close);
        ToolTip.SetTip(_language, L.LanguageMenu);
        // The chip shows the language code in upper case.
        _languageText.Text = L.Code(L.Current).ToUpperInvariant();
        _version.Text = "Launcher v" + SelfUpdater.CurrentVersion.ToString(3) + " · Linux";
    }

    protected TextBlock AddText(Rect area, double size, IBrush color,
        HorizontalAlignment align, FontWeight? weight = null, bool fit = false)
    {
        // Text blocks ignore hit tests, so presses pass through to the canvas for dragging or to
        // the buttons below.
        var block = new TextBlock
        {
            FontFamily = SerifFont,
            FontSize = size,
            FontWeight = weight ?? FontWeight.Normal,
            Foreground = color,
            TextTrimming = fit ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = align,
            TextAlignment = align == HorizontalAlignment.Right ? TextAlignment.Right
                : align == HorizontalAlignment.Center ? TextAlignment.Center : TextAlignment.Left,
            Effect = new DropShadowEffect { OffsetX = 1.5, OffsetY = 1.5, BlurRadius = 1, Color = Colors.Black, Opacity = 1 },
            IsHitTestVisible = false
        };
        Control content = block;
        if (fit)
            // Shrink long texts to fit on one line instead of trimming them
            // with an ellipsis.
            content = new Viewbox
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = align,
                Child = block,
                IsHitTestVisible = false
            };
        else
            block.MaxWidth = area.Width;
        // The holder has the slot's exact size, so the alignment of its content works within the
        // slot.
        var holder = new Panel { Width = area.Width, Height = area.Height, Children = { content }, IsHitTestVisible = false };
        Place(holder, area);
        Art.Children.Add(holder);
        // Returns the inner TextBlock, not the holder, so callers can set Text even when it is
        // wrapped in a Viewbox.
        return block;
    }

    protected void Place(Control control, Rect area)
    {
        Canvas.SetLeft(control, area.X);
        Canvas.SetTop(control, area.Y);
        control.Width = area.Width;
        control.Height = area.Height;
    }

    protected SkinButton AddButton(SkinButton button)
    {
        // The button's own ArtBounds set both its position and its size.
        Place(button, button.ArtBounds);
        Art.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Places transparent up/down hot areas over the artwork's native scroll
    /// arrows (they're in the scrollbar column, outside the text box).
    /// </summary>
    protected void AddScrollArrows(ScrollViewer box)
    {
        var up = AddButton(new SkinButton(ScrollUpArrow, SkinButtonStyle.Invisible));
        // Each click scrolls three lines.
        up.Clicked += () => { for (var i = 0; i < 3; i++) box.LineUp(); };
        var down = AddButton(new SkinButton(ScrollDownArrow, SkinButtonStyle.Invisible));
        down.Clicked += () => { for (var i = 0; i < 3; i++) box.LineDown(); };
    }

    void ShowLanguageMenu(Control target)
    {
        // The menu is rebuilt on every open, so the radio check always follows L.Current.
        var menu = CreateMenu();
        foreach (var language in L.All) menu.Items.Add(LanguageItem(language));

        // Opening below the chip, not on it: the dropdown must not cover the
        // language button.
        menu.Placement = PlacementMode.BottomEdgeAlignedLeft;
        menu.Open(target);
    }

    MenuItem LanguageItem(Language language)
    {
        // IsChecked is set only when the item is created, from the language at that moment.
        var item = new MenuItem
        {
            Header = L.NativeName(language),
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = language == L.Current
        };
        item.Click += (_, _) => ChangeLanguage(language);
        return item;
    }

    /// <summary>
    /// Language submenu for context menus.
    /// </summary>
    protected MenuItem CreateLanguageMenuItem()
    {
        var menu = new MenuItem { Header = L.LanguageMenu };
        foreach (var language in L.All) menu.Items.Add(LanguageItem(language));
        return menu;
    }

    protected void ChangeLanguage(Language language)
    {
        // Choosing the active language does nothing, so no callback or text refresh runs.
        if (language == L.Current) return;
        // Set first so that OnLanguageChosen and ApplyTexts both read the new language.
        L.Current = language;
        OnLanguageChosen(language);
        ApplyTexts();
    }

    /// <summary>
    /// Adds the configured official links to a menu; empty links are skipped.
    /// </summary>
    protected static void AddLinkItems(ContextMenu menu, LauncherConfig config)
    {
        (string Name, string Url)[] links =
        [
            (L.Website, config.WebsiteUrl),
            (L.Forum, config.ForumUrl),
            ("Discord", config.DiscordUrl)
        ];
        // A single separator goes in before the first non-empty link. With website empty but forum
        // and Discord set, the menu gains a separator, Forum and Discord; if all are empty, the
        // menu is unchanged.
        var added = false;
        foreach (var (name, url) in links)
        {
            if (url.Length == 0) continue;
            if (!added) { menu.Items.Add(new Separator()); added = true; }
            var item = new MenuItem { Header = name };
            // Each foreach iteration has its own url, so each item opens its own link.
            item.Click += (_, _) => Platform.OpenUrl(url);
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Every call returns a new menu with the dark gold styling.
    /// </summary>
    protected static ContextMenu CreateMenu() => new()
    {
        Background = new SolidColorBrush(Color.FromRgb(20, 18, 16)),
        BorderBrush = new SolidColorBrush(DarkGold),
        BorderThickness = new Thickness(1),
        Foreground = Cream,
        FontFamily = SansFont,
        FontSize = 14
    };
}
