/*
 * An attached behaviour that, once enabled on a text box, takes over typing, Backspace, Delete,
 * paste and cut. Each of these asks DateText for an Edit (new text, caret and a century flag) from
 * the current text and selection. Write applies the Edit, and Choose then pushes any complete,
 * allowed date to the templated DatePicker. Enter or focus leaving calls Finish, which rewrites
 * the box in the picker's own format or empties it. The century flag lives on the box between
 * edits, and any text change not made by Write clears it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using QuavaRix.Desktop.Support;

namespace QuavaRix.Desktop.Controls;

/// <summary>
/// Keyboard entry for a <see cref="DatePicker"/>'s own text box: typing,
/// deleting, pasting and cutting all go through <see cref="DateText"/>.
/// </summary>
public static class DateTyping
{
    /// <summary>
    /// The change callback subscribes every handler when the value becomes true and removes them
    /// when it becomes false. It only fires on a real change, so handlers are never added twice,
    /// and targets other than a TextBox are ignored.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(DateTyping),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Set only inside Write, so OnTextChanged can tell the behaviour's own text changes from any
    /// other. It is per thread, so boxes on separate UI threads don't share it.
    /// </summary>
    [ThreadStatic]
    static bool _writing;
    /// <summary>
    /// Private per-box flag. It is stored from each Edit and passed back into the next DateText
    /// call, and what it means is decided by DateText.
    /// </summary>
    static readonly DependencyProperty CenturyProperty =
        DependencyProperty.RegisterAttached("Century", typeof(bool), typeof(DateTyping), new PropertyMetadata(false));

    public static bool GetIsEnabled(DependencyObject o) => (bool)o.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject o, bool v) => o.SetValue(IsEnabledProperty, v);

    static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        if ((bool)e.NewValue)
        {
            box.PreviewTextInput += OnTextInput;
            box.PreviewKeyDown += OnKeyDown;
            box.PreviewLostKeyboardFocus += OnLeaving;
            box.TextChanged += OnTextChanged;
            DataObject.AddPastingHandler(box, OnPasting);
            CommandManager.AddPreviewExecutedHandler(box, OnCommand);
        }
        else
        {
            box.PreviewTextInput -= OnTextInput;
            box.PreviewKeyDown -= OnKeyDown;
            box.PreviewLostKeyboardFocus -= OnLeaving;
            box.TextChanged -= OnTextChanged;
            DataObject.RemovePastingHandler(box, OnPasting);
            CommandManager.RemovePreviewExecutedHandler(box, OnCommand);
        }
    }

    static bool Century(TextBox box) => (bool)box.GetValue(CenturyProperty);
    /// <summary>
    /// Returns the selection as a start and an exclusive end. For example, start 3 with length 2
    /// gives (3, 5), and with no selection both values are the caret.
    /// </summary>
    static (int Caret, int End) Selection(TextBox box) => (box.SelectionStart, box.SelectionStart + box.SelectionLength);

    static void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        var box = (TextBox)sender;
        // Input made only of control characters is left to default handling. Backspace and Delete
        // are handled in OnKeyDown instead.
        if (box.IsReadOnly || string.IsNullOrEmpty(e.Text) || e.Text.All(char.IsControl)) return;
        // DateText owns entry entirely.
        e.Handled = true;
        var (caret, end) = Selection(box);
        Write(box, DateText.Type(box.Text, caret, end, e.Text, Century(box)));
    }

    static void OnKeyDown(object sender, KeyEventArgs e)
    {
        var box = (TextBox)sender;
        var (caret, end) = Selection(box);
        switch (e.Key)
        {
            case Key.Back when !box.IsReadOnly:
                e.Handled = true;
                Write(box, DateText.Backspace(box.Text, caret, end, Century(box)));
                break;
            // Shift+Delete is left alone so it runs as the text box's cut gesture, which OnCommand
            // then intercepts.
            case Key.Delete when !box.IsReadOnly && (Keyboard.Modifiers & ModifierKeys.Shift) == 0:
                e.Handled = true;
                Write(box, DateText.Delete(box.Text, caret, end, Century(box)));
                break;
            // Enter is not marked handled, so after Finish rewrites the box the key still reaches
            // the picker.
            case Key.Enter:
                Finish(box);
                break;
        }
    }

    static void OnLeaving(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Only when focus leaves the box itself.
        if (e.OldFocus == sender) Finish((TextBox)sender);
    }

    static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Our own writes keep the century signal; any other change clears it.
        if (!_writing) ((TextBox)sender).SetValue(CenturyProperty, false);
    }

    static void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        var box = (TextBox)sender;
        // The default paste never runs; only Unicode text is taken, and
        // through DateText.
        e.CancelCommand();
        // The default paste is cancelled first, so a read-only box or data with no Unicode text
        // results in nothing happening.
        if (box.IsReadOnly || e.SourceDataObject.GetData(DataFormats.UnicodeText, autoConvert: true) is not string paste) return;
        var (caret, end) = Selection(box);
        Write(box, DateText.Paste(box.Text, caret, end, paste, Century(box)));
    }

    static void OnCommand(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Command != ApplicationCommands.Cut || sender is not TextBox box
                                                 || box.IsReadOnly || box.SelectionLength == 0) return;
        // Cut copies the selection before the edit, and the edit is the
        // backspace's.
        e.Handled = true;
        // If the copy fails, the text is not edited, so the selected characters are not lost.
        if (!ClipboardText.TryCopy(box.SelectedText)) return;
        var (caret, end) = Selection(box);
        Write(box, DateText.Backspace(box.Text, caret, end, Century(box)));
    }

    static void Write(TextBox box, DateText.Edit edit)
    {
        _writing = true;
        try
        {
            // Assigning only when the text differs avoids a needless TextChanged and caret reset.
            if (box.Text != edit.Text) box.Text = edit.Text;
            // The caret is clamped to the new text, e.g. a caret of 12 on 10 characters lands at
            // 10. The finally block makes sure a failure cannot leave _writing stuck on, which
            // would stop other changes from clearing the flag.
            box.Select(Math.Clamp(edit.Caret, 0, edit.Text.Length), 0);
        }
        finally
        {
            _writing = false;
        }
        box.SetValue(CenturyProperty, edit.Century);
        Choose(box);
    }

    /// <summary>Pushes a complete typed date to the picker.</summary>
    static void Choose(TextBox box)
    {
        // Not while a year may still be being typed.
        if (box.TemplatedParent is not DatePicker picker || DateText.Committed(box.Text) is not { } date || DateText.MayBeFullYear(box.Text, Century(box)))
            return;
        // Only a new, allowed date that shows exactly as typed.
        if (picker.SelectedDate?.Date != date && Allows(picker, date) && Shown(picker, date) == box.Text)
        {
            // SetCurrentValue keeps any binding on SelectedDate. If the picker rejects the date,
            // the exception is swallowed and the typed text stays as it is.
            try { picker.SetCurrentValue(DatePicker.SelectedDateProperty, date); }
            catch (ArgumentOutOfRangeException) { }
        }
    }

    /// <summary>Enter, or focus leaving: the box is rewritten as the full date, or emptied.</summary>
    static void Finish(TextBox box)
    {
        // An empty box is left empty rather than being refilled from the current selection.
        if (box.IsReadOnly || box.Text.Length == 0 || box.TemplatedParent is not DatePicker picker) return;
        // Text that is not a complete, allowed date falls back to the picker's current date. With
        // no current date the box is emptied, and the century flag is reset either way.
        var date = DateText.Committed(box.Text) is { } d && Allows(picker, d)
            ? d
            : picker.SelectedDate;
        var text = date is { } chosen ? Shown(picker, chosen) : string.Empty;
        Write(box, new DateText.Edit(text, text.Length, false));
    }

    static bool Allows(DatePicker picker, DateTime date)
    {
        // Bounds are compared by their date part, so a start bound at 14:00 still allows midnight
        // of that same day.
        if (picker.DisplayDateStart is { } low && date < low.Date) return false;
        if (picker.DisplayDateEnd is { } high && date > high.Date) return false;
        return !picker.BlackoutDates.Contains(date);
    }

    /// <summary>Always through the picker's own culture and pattern.</summary>
    static string Shown(DatePicker picker, DateTime date)
    {
        // The current culture is used only when Language has its default source. A Language that
        // is set or inherited uses its specific culture instead.
        var culture = DependencyPropertyHelper.GetValueSource(picker, FrameworkElement.LanguageProperty).BaseValueSource == BaseValueSource.Default
            ? CultureInfo.CurrentCulture
            : picker.Language.GetSpecificCulture();
        var info = culture.DateTimeFormat;
        return date.ToString(picker.SelectedDateFormat == DatePickerFormat.Long ? info.LongDatePattern : info.ShortDatePattern, info);
    }
}
