using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Alvofen.App.Models;
using Alvofen.App.Services.Import;

namespace Alvofen.App.Views.Controls;

/// <summary>
/// An editable combo box whose list narrows to the options containing the typed text. Enter, a
/// pick from the list or leaving the box commits: the text is resolved with LookupResolver, the
/// option found is selected and Committed is raised.
/// </summary>
public class SearchableComboBox : UserControl
{
    private readonly ComboBox _combo = new()
    {
        IsEditable = true,
        IsTextSearchEnabled = false,
        StaysOpenOnEdit = true,
        DisplayMemberPath = nameof(LookupOption.Label),
    };
    private readonly TextBlock _placeholder = new()
    {
        IsHitTestVisible = false,
        Foreground = Brushes.Gray,
        Margin = new Thickness(6, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
    private List<LookupOption> _options = new();
    // True while the control changes its own text or list, so those changes aren't taken as typing.
    private bool _updating;

    public event Action? Committed;

    public SearchableComboBox()
    {
        var grid = new Grid();
        grid.Children.Add(_combo);
        grid.Children.Add(_placeholder);
        Content = grid;

        _combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => OnTextChanged()));
        // A pick from the list commits, and so does closing the list by leaving the box.
        _combo.DropDownClosed += (_, _) =>
        {
            if (!_updating && (_combo.SelectedItem is LookupOption || !IsKeyboardFocusWithin)) Commit();
        };
        _combo.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            Quietly(() => _combo.IsDropDownOpen = false);
            Commit();
            e.Handled = true;
        };
        // While the list is open, leaving the box commits when the list closes.
        IsKeyboardFocusWithinChanged += (_, e) =>
        {
            if (!(bool)e.NewValue && !_combo.IsDropDownOpen) Commit();
        };
    }

    /// <summary>
    /// A hint shown while the box is empty.
    /// </summary>
    public string Placeholder
    {
        get => _placeholder.Text;
        set => _placeholder.Text = value;
    }

    public IReadOnlyList<LookupOption> Options => _options;

    /// <summary>
    /// Setting the text selects the option it resolves to, without raising Committed.
    /// </summary>
    public string Text
    {
        get => _combo.Text;
        set => Select(LookupResolver.Resolve(value, _options), value);
    }

    /// <summary>
    /// Replaces the list. The option labelled selectLabel is selected, or else the one the current
    /// text resolves to.
    /// </summary>
    public void SetOptions(IEnumerable<LookupOption> options, string? selectLabel = null)
    {
        _options = options.ToList();
        Text = selectLabel ?? _combo.Text;
    }

    /// <summary>
    /// The selected option's label, else the trimmed text.
    /// </summary>
    public string GetSelectedLabel() => _combo.SelectedItem is LookupOption option ? option.Label : _combo.Text.Trim();

    public object? GetSelectedData() => (_combo.SelectedItem as LookupOption)?.Data;

    /// <summary>
    /// Puts a new option first, in place of any with the same label, and selects it.
    /// </summary>
    public void PrependAndSelect(string label, object? data)
    {
        var option = new LookupOption(label, data);
        _options = [option, .. _options.Where(o => !string.Equals(o.Label, label, StringComparison.OrdinalIgnoreCase))];
        Select(option, label);
    }

    private void Commit()
    {
        var text = _combo.Text;
        // A picked option wins over another with the same label.
        var option = _combo.SelectedItem is LookupOption picked && picked.Label == text
            ? picked
            : LookupResolver.Resolve(text, _options);
        Select(option, text);
        Committed?.Invoke();
    }

    private void Select(LookupOption? option, string text)
    {
        Quietly(() =>
        {
            _combo.ItemsSource = _options;
            _combo.SelectedItem = option;
            _combo.Text = option?.Label ?? text;
        });
        UpdatePlaceholder();
    }

    // Makes a change of the control's own, which the handlers don't take as the user's.
    private void Quietly(Action change)
    {
        _updating = true;
        try
        {
            change();
        }
        finally
        {
            _updating = false;
        }
    }

    private void OnTextChanged()
    {
        UpdatePlaceholder();
        if (_updating) return;
        var text = _combo.Text;
        if (_combo.SelectedItem is LookupOption selected && selected.Label == text) return;

        var filtered = text.Length == 0
            ? _options
            : _options.Where(o => o.Label.Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
        Quietly(() =>
        {
            _combo.ItemsSource = filtered;
            _combo.SelectedItem = null;
            _combo.Text = text;
            _combo.IsDropDownOpen = filtered.Count > 0 && text.Length > 0;
        });
        // Opening the list selects the whole text; the caret goes back to the end so typing goes on.
        if (_combo.Template?.FindName("PART_EditableTextBox", _combo) is TextBox box)
        {
            box.Select(text.Length, 0);
        }
    }

    private void UpdatePlaceholder()
    {
        _placeholder.Visibility = _combo.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
