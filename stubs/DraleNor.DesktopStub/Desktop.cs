// STAND-IN: this is not Windows. It is a plain replacement of the Windows desktop for machines
// without one: one text field with a caret, the US English and Arabic (101) key maps, an active
// layout, a foreground process and window, a password flag, caret detection over its own text and
// a sound counter. It implements the same Core abstractions as DraleNor.Windows. Pressing a key
// raises the HookEvent to the handler it is given and, unless the handler swallows it, types the
// key's character into the field as Windows would; then it runs the work posted during the key.
using System.Text;
using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;
using DraleNor.Core.Services;

namespace DraleNor.DesktopStub;

public sealed class Desktop :
    IKeyboardLayoutService, IInputInjectionService, IForegroundApplicationService,
    ISecureFieldService, ICaretContextLanguageService, ICorrectionSoundPlayer
{
    public const nint English = 0x04090409;
    public const nint Arabic = 0x04010401;

    // One row per layout: the keys' virtual-key codes and what each types, unshifted and shifted.
    private const string Keys = "QWERTYUIOPÛÝASDFGHJKLºÞZXCVBNM¼¾¿À1234567890½» ";
    private static readonly Dictionary<nint, (string Plain, string Shifted)> Maps = new()
    {
        [English] = ("qwertyuiop[]asdfghjkl;'zxcvbnm,./`1234567890-= ", "QWERTYUIOP{}ASDFGHJKL:\"ZXCVBNM<>?~!@#$%^&*()_+ "),
        [Arabic] = ("ضصثقفغعهخحجدشسيبلاتنمكطئءؤرﻻىةوزظذ1234567890-= ", "َ\u064Bُ\u064Cﻹإ`÷×؛<>ِ\u064D][ﻷأـ،/:\"~ْ}{ﻵآ',.؟ّ!@#$%^&*)(_+ "),
    };

    private readonly StringBuilder _text = new();
    private readonly Queue<Action> _posted = new();

    public Func<HookEvent, bool>? Handler { get; set; }
    public nint ActiveLayout { get; set; } = English;
    public string ProcessName { get; set; } = "notepad.exe";
    public nint Window { get; set; } = 100;
    public nint FocusedControl { get; set; } = 101;
    public bool PasswordField { get; set; }
    public int SoundsPlayed { get; private set; }
    public int Caret { get; set; }

    public string Text
    {
        get => _text.ToString();
        set
        {
            _text.Clear().Append(value);
            Caret = value.Length;
        }
    }

    /// <summary>
    /// Runs work after the key being pressed has been typed, as the host's message loop would.
    /// </summary>
    public void Post(Action work) => _posted.Enqueue(work);

    /// <summary>
    /// Presses, for each character, the key that types it in the active layout, or else the key
    /// that carries it on a US keyboard ("ugd;l" on the Arabic layout types عليكم).
    /// </summary>
    public void Type(string text)
    {
        foreach (var character in text)
        {
            var key = KeyFor(Maps[ActiveLayout], character) ?? KeyFor(Maps[English], character)
                      ?? throw new ArgumentException($"No key types '{character}'.");
            Press(Keys[key.Index], key.Shift);
        }
    }

    private static (int Index, bool Shift)? KeyFor((string Plain, string Shifted) map, char character) =>
        map.Plain.IndexOf(character) is >= 0 and var plain ? (plain, false)
        : map.Shifted.IndexOf(character) is >= 0 and var shifted ? (shifted, true)
        : null;

    public void Press(uint virtualKey, bool shift = false) =>
        Raise(new HookEvent(HookEventKind.KeyDown, virtualKey, virtualKey, shift, false, false, false, Environment.TickCount64, ActiveLayout), true);

    public void Hotkey(HookEventKind kind) =>
        Raise(new HookEvent(kind, 0, 0, false, false, false, false, Environment.TickCount64, ActiveLayout), false);

    private void Raise(HookEvent keyEvent, bool types)
    {
        if (Handler?.Invoke(keyEvent) != true && types)
        {
            if (keyEvent.VirtualKey == 0x08) DeleteBeforeCaret(1);
            else Insert(ConvertKey(new PhysicalKeyStroke(keyEvent.VirtualKey, keyEvent.ScanCode, keyEvent.Shift, false, false, 0, ActiveLayout), ActiveLayout));
        }

        while (_posted.TryDequeue(out var work)) work();
    }

    private void Insert(string value)
    {
        _text.Insert(Caret, value);
        Caret += value.Length;
    }

    private void DeleteBeforeCaret(int count)
    {
        count = Math.Min(count, Caret);
        _text.Remove(Caret - count, count);
        Caret -= count;
    }

    public nint EnglishLayout => English;
    public nint ArabicLayout => Arabic;
    public nint GetActiveLayout() => ActiveLayout;
    public string GetLayoutId(nint layout) => layout == Arabic ? "ar-SA" : "en-US";
    public bool IsArabic(nint layout) => layout == Arabic;
    public bool IsEnglish(nint layout) => layout == English;

    public string Convert(IReadOnlyList<PhysicalKeyStroke> strokes, nint targetLayout) =>
        string.Concat(strokes.Select(stroke => ConvertKey(stroke, targetLayout)));

    public string ConvertKey(PhysicalKeyStroke stroke, nint targetLayout)
    {
        var index = Keys.IndexOf((char)stroke.VirtualKey);
        if (index < 0 || !Maps.TryGetValue(targetLayout, out var map)) return stroke.VirtualKey == 0x0D ? "\r" : string.Empty;
        var character = (stroke.Shift ? map.Shifted : map.Plain)[index];
        // The lam-alef keys type two letters.
        return character switch { 'ﻻ' => "لا", 'ﻹ' => "لإ", 'ﻷ' => "لأ", 'ﻵ' => "لآ", _ => character.ToString() };
    }

    public bool SwitchForegroundLayout(nint layout)
    {
        ActiveLayout = layout;
        return true;
    }

    public void ReplaceText(string existingText, string replacement, string separator)
    {
        DeleteText(existingText, separator);
        InjectText(replacement, separator);
    }

    public void ReplaceWithPhysicalKeys(string existingText, IReadOnlyList<PhysicalKeyStroke> strokes, string separator)
    {
        DeleteText(existingText, separator);
        InjectPhysicalKeys(strokes, separator);
    }

    public void DeleteText(string existingText, string separator) => DeleteBeforeCaret(existingText.Length + separator.Length);

    public void InjectPhysicalKeys(IReadOnlyList<PhysicalKeyStroke> strokes, string separator) =>
        InjectText(Convert(strokes, ActiveLayout), separator);

    public void InjectText(string text, string separator) => Insert(text + separator);

    public nint GetWindowHandle() => Window;
    public nint GetFocusedControlHandle() => FocusedControl;
    public string GetProcessName() => ProcessName;
    public string GetApplicationTitle() => "Untitled - " + ProcessName;
    public bool IsSecureFieldFocused() => PasswordField;

    public CaretContextDetection Detect(TimeSpan timeout) =>
        CaretContextDetection.Editable(CaretContextClassifier.Classify(Text, Caret));

    public void Play() => SoundsPlayed++;

    public void Dispose()
    {
    }
}
