namespace Godot;

public partial class LineEdit : Control
{
    private string _text = "";
    private int _caret;

    /// <summary>Line edits take the focus by default.</summary>
    public LineEdit() => FocusMode = FocusAll;

    public bool ClearButtonEnabled { get; set; }
    public int MaxLength { get; set; }
    public string PlaceholderText { get; set; } = "";
    public bool Secret { get; set; }
    /// <summary>The text; setting it puts the caret at its end and raises no TextChanged.</summary>
    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            if (MaxLength > 0 && _text.Length > MaxLength) _text = _text[..MaxLength];
            _caret = _text.Length;
        }
    }
    public event LineEdit.TextChangedEventHandler TextChanged;
    public event LineEdit.TextSubmittedEventHandler TextSubmitted;
    public void Clear()
    {
        Text = "";
        RaiseTextChanged();
    }
    public bool HasSelection() => false; // no selection is kept

    public delegate void TextChangedEventHandler(string newText);

    public delegate void TextSubmittedEventHandler(string newText);

    // ---- engine side ----

    /// <summary>The spin box whose field this is, if any.</summary>
    internal SpinBox Spin { get; set; }

    /// <summary>All the text is selected (a spin box's on focus): what is typed next replaces it.</summary>
    internal bool AllSelected { get; set; }

    internal override void FocusChanged(bool focused)
    {
        AllSelected = false;
        Spin?.FieldFocused(focused);
    }

    /// <summary>Four characters wide and a line high, with 4 px of padding on each side.</summary>
    internal override Vector2 OwnMinimumSize() => Vec.V2(4 * CharWidth + 8, LineHeight + 8);

    /// <summary>
    /// Keys while focused: typed characters (a key's Unicode, without Ctrl/Alt/Meta) go in at the caret, Backspace and
    /// Delete remove, Left/Right/Home/End move the caret, Enter raises TextSubmitted, Escape releases the focus (deferred, not accepted). Handled keys are accepted.
    /// </summary>
    internal override void EngineGuiInput(InputEvent @event)
    {
        if (@event is not InputEventKey { Pressed: true } key) return;
        _caret = System.Math.Clamp(_caret, 0, _text.Length);
        if (AllSelected && key.Keycode is Key.Backspace or Key.Delete || AllSelected && key.Unicode >= 32 && !key.CtrlPressed && !key.AltPressed && !key.MetaPressed)
        {
            _text = "";
            _caret = 0;
        }
        if (key.Keycode is not (Key.Enter or Key.KpEnter)) AllSelected = false;
        switch (key.Keycode)
        {
            case Key.Enter or Key.KpEnter:
                string submitted = _text;
                Runtime.Guard(() => TextSubmitted?.Invoke(submitted));
                Spin?.Apply();
                AcceptEvent();
                return;
            case Key.Escape: // ui_cancel lets the field go (after the event, which goes on)
                Callable.From(ReleaseFocus).CallDeferred();
                return;
            case Key.Backspace:
                if (_caret > 0) { _text = _text.Remove(--_caret, 1); RaiseTextChanged(); }
                AcceptEvent();
                return;
            case Key.Delete:
                if (_caret < _text.Length) { _text = _text.Remove(_caret, 1); RaiseTextChanged(); }
                AcceptEvent();
                return;
            case Key.Left: _caret = System.Math.Max(0, _caret - 1); AcceptEvent(); return;
            case Key.Right: _caret = System.Math.Min(_text.Length, _caret + 1); AcceptEvent(); return;
            case (Key)4194317: _caret = 0; AcceptEvent(); return; // Home
            case (Key)4194318: _caret = _text.Length; AcceptEvent(); return; // End
        }
        if (key.Unicode < 32 || key.CtrlPressed || key.AltPressed || key.MetaPressed) return;
        string typed = char.ConvertFromUtf32((int)key.Unicode);
        if (MaxLength <= 0 || _text.Length + typed.Length <= MaxLength)
        {
            _text = _text.Insert(_caret, typed);
            _caret += typed.Length;
            RaiseTextChanged();
        }
        AcceptEvent();
    }

    private void RaiseTextChanged()
    {
        string text = _text;
        Runtime.Guard(() => TextChanged?.Invoke(text));
    }
}
