/*
 * The upload pipeline's files in this namespace read their texts as plain Resources.X. Inside
 * PribeTix.Model that name would otherwise bind to the namespace PribeTix.Resources, so this type
 * hands them the resource class of that namespace; its static properties are inherited.
 */
namespace PribeTix.Model
{
    internal class Resources : PribeTix.Resources.Resources
    {
    }
}
