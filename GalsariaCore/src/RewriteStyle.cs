/*
 * Four rewrite styles: professional, concise, clearer and email.
 */
namespace Galsaria.Core;
public enum RewriteStyle
{
    Professional,
    Concise,
    Clearer,
    Email,
}
