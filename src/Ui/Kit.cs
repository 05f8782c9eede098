using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Lifeboat.Core;
using Microsoft.Win32;

namespace Lifeboat.Ui;

/// <summary>A page of the main window: its title, what it does when it comes into view, and its
/// refresh about once a second while shown.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }
    public virtual void Shown() { }
    public virtual void Tick() { }
}

/// <summary>The pieces every page and dialog is built from. The colours are shared brushes that
/// App.ThemeChanged recolours in place, so whatever uses them follows.</summary>
public static class Kit
{
    public static readonly SolidColorBrush Bg = new(), Panel = new(), Line = new(), Fg = new(), Dim = new(), Faint = new(),
        Accent = new(), Good = new(), Watch = new(), Bad = new(), Grey = new();

    static Kit() => Theme(false);

    /// <summary>The light or the dark colours, in the order of the brushes above.</summary>
    public static void Theme(bool dark)
    {
        string[] c = dark
            ? ["#1B1E23", "#23272E", "#3A404A", "#E6E8EB", "#A3ACB9", "#7D8796", "#5B9BFF", "#3FB950", "#D29922", "#F85149", "#6E7681"]
            : ["#F5F6F8", "#FFFFFF", "#DDE1E6", "#1F2328", "#5F6B7A", "#8A94A3", "#2563EB", "#1A7F37", "#B7791F", "#CF222E", "#9AA4B2"];
        SolidColorBrush[] b = [Bg, Panel, Line, Fg, Dim, Faint, Accent, Good, Watch, Bad, Grey];
        for (var i = 0; i < b.Length; i++) b[i].Color = (Color)ColorConverter.ConvertFromString(c[i]);
    }

    /// <summary>A text, in the foreground colour unless another is given.</summary>
    public static TextBlock T(string text, double size, Brush? fg = null, bool bold = false, bool italic = false, bool wrap = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = fg ?? Fg,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap
    };

    /// <summary>Widgets one under the other, spaced by gap on top of their own margins.</summary>
    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var p = new StackPanel();
        foreach (var k in kids)
        {
            if (k is FrameworkElement fe && p.Children.Count > 0)
                fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + gap, fe.Margin.Right, fe.Margin.Bottom);
            p.Children.Add(k);
        }
        return p;
    }

    /// <summary>Widgets side by side, sharing the width by weight, spaced by gap.</summary>
    public static Grid Row(double gap, double[] weights, params UIElement[] kids)
    {
        var g = new Grid();
        for (var i = 0; i < kids.Length; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weights[i], GridUnitType.Star) });
            if (i > 0 && kids[i] is FrameworkElement fe)
                fe.Margin = new Thickness(fe.Margin.Left + gap, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
            Grid.SetColumn(kids[i], i);
            g.Children.Add(kids[i]);
        }
        return g;
    }

    /// <summary>Tiles of equal width in one row.</summary>
    public static Grid Tiles(params UIElement[] tiles) => Row(12, tiles.Select(_ => 1d).ToArray(), tiles);

    public static Border Card(UIElement child, double pad = 18) => new()
    {
        Child = child, Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(pad)
    };

    /// <summary>A card with a heading.</summary>
    public static Border Titled(string title, UIElement content) => Card(Stack(12, T(title, 15, bold: true), content));

    /// <summary>A card with a heading and a Close button, for what was picked in a list.</summary>
    public static Border Detail(string title, Action close, params UIElement[] kids)
    {
        var x = Ghost("Close", close);
        var head = new DockPanel();
        DockPanel.SetDock(x, Dock.Right);
        head.Children.Add(x);
        head.Children.Add(T(title, 16, bold: true));
        return Card(Stack(14, [head, .. kids]));
    }

    /// <summary>Caption and value pairs; a fact with nothing to say is left out.</summary>
    public static Grid Facts(params string[][] rows)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var r in rows.Where(r => r[1] != ""))
        {
            g.RowDefinitions.Add(new RowDefinition());
            var k = T(r[0], 12.5, Dim);
            var v = T(r[1], 12.5, wrap: true);
            k.Margin = new Thickness(0, 2, 18, 2);
            v.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(k, g.RowDefinitions.Count - 1);
            Grid.SetRow(v, g.RowDefinitions.Count - 1);
            Grid.SetColumn(v, 1);
            g.Children.Add(k);
            g.Children.Add(v);
        }
        return g;
    }

    /// <summary>An outlined button, the app's usual one.</summary>
    public static Button Ghost(string text, Action click)
    {
        var b = new Button
        {
            Content = text, Background = Brushes.Transparent, Foreground = Fg, BorderBrush = Line,
            Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 0)
        };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A button for what cannot be undone.</summary>
    public static Button Danger(string text, Action click)
    {
        var b = Ghost(text, click);
        b.Background = Bad;
        b.BorderBrush = Bad;
        b.Foreground = Brushes.White;
        return b;
    }

    public static TextBlock Link(string text, Action click, double size)
    {
        var h = new Hyperlink(new Run(text)) { Foreground = Accent };
        h.Click += (_, _) => click();
        return new TextBlock(h) { FontSize = size };
    }

    public static System.Windows.Shapes.Ellipse Dot(Brush fill, double size)
        => new() { Fill = fill, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>Radio buttons in the "Pill" style, one per choice; changed gets the value checked.</summary>
    public static StackPanel Pills((string Text, int Value)[] choices, int selected, Action<int> changed)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (text, value) in choices)
        {
            var b = new RadioButton { Content = text, IsChecked = value == selected, Style = (Style)Application.Current.FindResource("Pill") };
            b.Checked += (_, _) => changed(value);
            p.Children.Add(b);
        }
        return p;
    }

    /// <summary>A bar of actions: the left ones, one more button, and a note in the rest.</summary>
    public static DockPanel Bar(UIElement left, UIElement button, UIElement note)
    {
        var d = new DockPanel();
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(button, Dock.Left);
        if (note is FrameworkElement n) { n.VerticalAlignment = VerticalAlignment.Center; n.Margin = new Thickness(8, 0, 0, 0); }
        d.Children.Add(left);
        d.Children.Add(button);
        d.Children.Add(note);
        return d;
    }

    /// <summary>Text to read and copy as it is: commands, SQL.</summary>
    public static TextBox Raw(string text) => new()
    {
        Text = text, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12, Padding = new Thickness(8),
        TextWrapping = TextWrapping.NoWrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    public static void Copy(string text)
    {
        try { Clipboard.SetText(text); }
        catch { /* the clipboard may be busy with another program */ }
    }

    /// <summary>Scroll the page so the widget is in view, once it is laid out.</summary>
    public static void Reveal(FrameworkElement e) => e.Dispatcher.InvokeAsync(e.BringIntoView, DispatcherPriority.Loaded);
}

/// <summary>The parts of a form: hints, labels, rows of fields, text areas and the folder chooser.</summary>
public static class Form
{
    public static TextBlock Hint(string text) => Kit.T(text, 12, Kit.Dim, wrap: true);

    public static TextBlock Label(string text)
    {
        var t = Kit.T(text, 13);
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>Widgets side by side, each followed by a small space.</summary>
    public static StackPanel Row(params UIElement[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement fe) { fe.Margin = new Thickness(0, 0, 8, 0); fe.VerticalAlignment = VerticalAlignment.Center; }
            p.Children.Add(k);
        }
        return p;
    }

    /// <summary>A box for one entry per line.</summary>
    public static TextBox Area(double width, double height, IEnumerable<string> lines) => new()
    {
        Text = string.Join("\n", lines), Width = width, Height = height, HorizontalAlignment = HorizontalAlignment.Left,
        AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    /// <summary>The box's lines, trimmed; empty ones only when asked for.</summary>
    public static List<string> Entries(TextBox box, bool keepEmpty)
        => box.Text.Split('\n').Select(l => l.Trim()).Where(l => keepEmpty || l != "").ToList();

    /// <summary>The folder chosen, or null when cancelled.</summary>
    public static string? AskFolder(string title, string start)
    {
        var d = new OpenFolderDialog { Title = title };
        if (Directory.Exists(start)) d.InitialDirectory = start;
        return d.ShowDialog() == true ? d.FolderName : null;
    }
}

/// <summary>A tile: a caption, a large value and a line under it.</summary>
public sealed class Stat : ContentControl
{
    private readonly TextBlock _value, _sub = Kit.T("", 12, Kit.Dim);

    public Stat(string caption, double size)
    {
        _value = Kit.T("–", size, bold: true);
        _sub.TextTrimming = TextTrimming.CharacterEllipsis;
        Content = Kit.Card(Kit.Stack(4, Kit.T(caption, 12.5, Kit.Dim), _value, _sub), 16);
    }

    public void Set(string value, string? sub, Brush? colour = null)
    {
        _value.Text = value;
        _value.Foreground = colour ?? Kit.Fg;
        _sub.Text = sub ?? "";
    }
}

/// <summary>A thin progress bar, from 0 to 1.</summary>
public sealed class Bar : ProgressBar
{
    public Bar(double height)
    {
        Height = height;
        Maximum = 1;
        Foreground = Kit.Accent;
        Background = Kit.Line;
        BorderThickness = new Thickness(0);
    }

    public void Set(double part) => Value = part;
}

/// <summary>A plain table in columns, with a header when the columns have titles.</summary>
public sealed class Table : StackPanel
{
    private readonly (string Title, double Width, bool Right)[] _cols;

    public Table(params (string Title, double Width, bool Right)[] cols) => _cols = cols;

    public void SetRows(List<string[]> rows, Func<int, int, Brush> colour, string empty)
    {
        Children.Clear();
        if (_cols.Any(c => c.Title != "")) Children.Add(Cells(_cols, _cols.Select(c => c.Title).ToArray(), _ => Kit.Dim, true));
        for (var i = 0; i < rows.Count; i++)
        {
            var row = i;
            Children.Add(Cells(_cols, rows[i], c => colour(row, c)));
        }
        if (rows.Count == 0) Children.Add(Form.Hint(empty));
    }

    /// <summary>One row, its columns sized by weight.</summary>
    public static Grid Cells((string Title, double Width, bool Right)[] cols, string[] cells, Func<int, Brush> colour, bool head = false)
    {
        var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        for (var c = 0; c < cols.Length; c++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cols[c].Width, GridUnitType.Star) });
            var t = Kit.T(cells[c], 12.5, colour(c), head, wrap: true);
            t.TextAlignment = cols[c].Right ? TextAlignment.Right : TextAlignment.Left;
            t.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(t, c);
            g.Children.Add(t);
        }
        return g;
    }
}

/// <summary>A list in columns where a row can be picked; Picked gets the row's own object.</summary>
public sealed class Lines : StackPanel
{
    private readonly (string Title, double Width, bool Right)[] _cols;
    private readonly ListBox _list = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _empty = Form.Hint("");

    public event Action<object>? Picked;

    public Lines(double height, params (string Title, double Width, bool Right)[] cols)
    {
        _cols = cols;
        _list.MaxHeight = height;
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.SelectionChanged += (_, _) => { if (_list.SelectedItem is FrameworkElement { Tag: { } o }) Picked?.Invoke(o); };
        var head = Table.Cells(cols, cols.Select(c => c.Title).ToArray(), _ => Kit.Dim, true);
        // In line with the rows, which sit inside the list's item padding.
        head.Margin = new Thickness(5, 0, 5, 4);
        Children.Add(head);
        Children.Add(_list);
        Children.Add(_empty);
    }

    public void Set<T>(List<T> rows, Func<T, string[]> cells, Func<T, int, Brush> colour, string empty)
    {
        _list.Items.Clear();
        foreach (var r in rows)
        {
            var line = Table.Cells(_cols, cells(r), c => colour(r, c));
            line.Tag = r;
            _list.Items.Add(line);
        }
        _empty.Text = empty;
        _empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ClearSelection() => _list.UnselectAll();
}

/// <summary>Pills to choose a server by; Selected is its id, or "" for all servers.</summary>
public sealed class ServerPicker : ContentControl
{
    private readonly bool _all;
    private string _sig = "";

    public string Selected { get; private set; } = "";
    public event Action? Changed;

    public ServerPicker(bool includeAll) => _all = includeAll;

    public void Choose(string id)
    {
        Selected = id;
        _sig = "";
        Refresh();
        Changed?.Invoke();
    }

    /// <summary>Rebuilt only when the servers' ids or names change.</summary>
    public void Refresh()
    {
        var list = App.Engine.Servers().Select(s => (Id: s.Id, Name: s.Name)).ToList();
        if (_all) list.Insert(0, ("", "All servers"));
        var sig = string.Join("|", list);
        if (sig == _sig) return;
        _sig = sig;
        Content = Kit.Pills(list.Select((s, n) => (s.Name, n)).ToArray(), list.FindIndex(s => s.Id == Selected),
            n => { Selected = list[n].Id; Changed?.Invoke(); });
    }
}

/// <summary>Pick one of a few choices. A pick is taken only when valid says so.</summary>
public sealed class Picker : Dlg
{
    private Picker(Window? owner, string title, List<(string Text, int Value)> choices, Func<int, bool> valid, Action<int> picked)
        : base(title, 440, owner)
    {
        foreach (var (text, value) in choices)
        {
            var b = Kit.Ghost(text, () =>
            {
                if (!valid(value)) return;
                Close();
                picked(value);
            });
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            Add(b);
        }
        if (choices.Count == 0) Add(Form.Hint("There is nothing to choose from."));
        Btn("Cancel", Close);
    }

    public static void Show(Window? owner, string title, List<(string Text, int Value)> choices, Func<int, bool> valid, Action<int> picked)
        => new Picker(owner, title, choices, valid, picked).ShowDialog();
}
