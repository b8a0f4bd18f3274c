/*
 * Enumerates four gesture actions: translate, translate into, correct, rewrite as.
 */
namespace Galsaria.Core;
public enum GestureAction
{
    Translate,
    TranslateInto,
    Correct,
    RewriteAs,
}
