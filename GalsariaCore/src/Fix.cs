using System.Collections.ObjectModel;

namespace Galsaria.Core;

/// <summary>A list fixed when it is made: its holders can read it, never change it.</summary>
public class Fix<T>(IList<T> items) : ReadOnlyCollection<T>(items);

/// <summary>
/// A fixed list whose order was set by a case-aware comparison (<see cref="LanguageNames.ByName"/>);
/// read through <see cref="IReadOnlyList{T}"/> alone.
/// </summary>
public sealed class CaseInsensitiveList<T>(IList<T> items) : Fix<T>(items);
