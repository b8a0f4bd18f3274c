using System.Text.Json;

namespace Galsaria.Core;

/// <summary>
/// The user's settings, kept as a JSON file that each change is saved to at once. Changes come on
/// PreferencesWriter's thread while the interface and the rewrites read, so every member reads and
/// writes under one lock, and the values handed out are never changed afterwards.
/// </summary>
public sealed class Preferences
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private readonly Lock _gate = new();
    private Lining _lining = Lining.Standard;
    private IReadOnlyList<string> _turnOffIn = [];
    private IReadOnlySet<GestureAction> _actionsOff = new HashSet<GestureAction>();
    private MenuArrangement<Language> _translateMenu = new(Language.All, Language.Pinned);
    private MenuArrangement<RewriteStyle> _rewriteMenu = new(Enum.GetValues<RewriteStyle>(), Enum.GetValues<RewriteStyle>());
    private Language _primary;
    private Language _secondary;
    private bool _paused;
    private bool _welcomeSeen;

    private Preferences(string path, IReadOnlyList<string> preferredLanguages)
    {
        _path = path;
        _primary = Language.Preferred(preferredLanguages);
        _secondary = Language.DefaultSecondary(_primary);
    }

    /// <summary>
    /// The preferences saved at <paramref name="path"/>; the defaults where there is no file, or
    /// where the file cannot be read. Saved values that name nothing known are passed over.
    /// </summary>
    public static Preferences Load(string path, IReadOnlyList<string> preferredLanguages)
    {
        var preferences = new Preferences(path, preferredLanguages);
        Stored? stored = null;
        try
        {
            stored = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path), Json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        if (stored is null) return preferences;

        preferences._lining = stored.Lining is { } lining ? Lining.Stored(lining) : Lining.Standard;
        preferences._turnOffIn = [.. stored.TurnOffIn ?? []];
        preferences._actionsOff = (stored.ActionsOff ?? []).Select(Known<GestureAction>).OfType<GestureAction>().ToHashSet();
        if (stored.TranslateMenu is { } languages)
            preferences._translateMenu = new(Language.All, languages.Select(code => new Language(code)));
        if (stored.RewriteMenu is { } styles)
            preferences._rewriteMenu = new(Enum.GetValues<RewriteStyle>(), styles.Select(Known<RewriteStyle>).OfType<RewriteStyle>());
        if (stored.Primary is { } primary && Language.Supported(primary) is { } first)
            preferences._primary = first;
        preferences._secondary = stored.Secondary is { } secondary && Language.Supported(secondary) is { } second && second != preferences._primary
            ? second
            : Language.DefaultSecondary(preferences._primary);
        preferences._paused = stored.Paused;
        preferences._welcomeSeen = stored.WelcomeSeen;
        return preferences;
    }

    public Lining Lining { get => Read(() => _lining); set => Write(() => _lining = value); }

    /// <summary>The executables, such as "notepad.exe", that the gestures are off in.</summary>
    public IReadOnlyList<string> TurnOffIn { get => Read(() => _turnOffIn); set => Write(() => _turnOffIn = [.. value]); }

    public IReadOnlySet<GestureAction> ActionsOff { get => Read(() => _actionsOff); set => Write(() => _actionsOff = value.ToHashSet()); }

    public MenuArrangement<Language> TranslateMenu { get => Read(() => _translateMenu); set => Write(() => _translateMenu = value); }

    public MenuArrangement<RewriteStyle> RewriteMenu { get => Read(() => _rewriteMenu); set => Write(() => _rewriteMenu = value); }

    public bool Paused { get => Read(() => _paused); set => Write(() => _paused = value); }

    public bool WelcomeSeen { get => Read(() => _welcomeSeen); set => Write(() => _welcomeSeen = value); }

    /// <summary>Taking the secondary language as primary swaps the two.</summary>
    public Language PrimaryLanguage
    {
        get => Read(() => _primary);
        set => Write(() => (_primary, _secondary) = (value, value == _secondary ? _primary : _secondary));
    }

    /// <summary>Taking the primary language as secondary swaps the two.</summary>
    public Language SecondaryLanguage
    {
        get => Read(() => _secondary);
        set => Write(() => (_primary, _secondary) = (value == _primary ? _secondary : _primary, value));
    }

    /// <summary>The two languages a double tap translates between, read together.</summary>
    public (Language, Language) TranslatePair => Read(() => (_primary, _secondary));

    public bool IsOn(GestureAction action) => !ActionsOff.Contains(action);

    /// <summary>Whether the gestures are off in <paramref name="executable"/>: paused, or on the turn-off list.</summary>
    public bool IsOff(string executable) => Read(() =>
        _paused || _turnOffIn.Contains(executable, StringComparer.OrdinalIgnoreCase));

    /// <summary>What a hold offers: the left key the shown languages, the right key the shown styles.</summary>
    public IReadOnlyList<Rewrite> Choices(TriggerSide side) => side == TriggerSide.Left
        ? [.. TranslateMenu.Shown.Select(language => new Rewrite.TranslateInto(language))]
        : [.. RewriteMenu.Shown.Select(style => new Rewrite.Restyle(style))];

    /// <summary>
    /// Writes the file whole. Throws IOException or UnauthorizedAccessException when it cannot be
    /// written.
    /// </summary>
    public void Save()
    {
        var stored = Read(() => new Stored(
            _lining.Id,
            _turnOffIn,
            [.. _actionsOff.Select(action => action.ToString())],
            [.. _translateMenu.Shown.Select(language => language.Code)],
            [.. _rewriteMenu.Shown.Select(style => style.ToString())],
            _primary.Code,
            _secondary.Code,
            _paused,
            _welcomeSeen));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(stored, Json));
    }

    private T Read<T>(Func<T> value)
    {
        lock (_gate) return value();
    }

    /// <summary>Changes a value and saves the file; throws as <see cref="Save"/> does.</summary>
    private void Write(Action change)
    {
        lock (_gate) change();
        Save();
    }

    private static T? Known<T>(string name) where T : struct, Enum =>
        Enum.TryParse<T>(name, out var value) && Enum.IsDefined(value) ? value : null;

    private sealed record Stored(
        string? Lining,
        IReadOnlyList<string>? TurnOffIn,
        IReadOnlyList<string>? ActionsOff,
        IReadOnlyList<string>? TranslateMenu,
        IReadOnlyList<string>? RewriteMenu,
        string? Primary,
        string? Secondary,
        bool Paused,
        bool WelcomeSeen);
}
