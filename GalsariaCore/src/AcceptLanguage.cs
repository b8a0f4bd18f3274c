using System.Collections.Generic;
using System.Linq;

namespace Galsaria.Core
{
    /// <summary>
    /// The HTTP <c>Accept-Language</c> header built from a preferred language list. The first language carries
    /// no weight, and the following ones are weighted <c>q=0.9</c> downwards by tenths. At most nine languages
    /// are used, and an empty list yields <c>en</c>.
    /// </summary>
    internal static class AcceptLanguage
    {
        /// <summary>
        /// With Take(9) the last weight is q=0.2 at index 8. Index 10 would give q=0.0, and later
        /// indexes give malformed values such as q=0.-1.
        /// </summary>
        public static string Header(IReadOnlyList<string> preferred) =>
            preferred.Count == 0
                ? "en"
                : string.Join(", ", preferred.Take(9).Select((language, index) =>
                    index == 0 ? language : $"{language};q=0.{10 - index}"));
    }
}
