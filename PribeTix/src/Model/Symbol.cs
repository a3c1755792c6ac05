/*
 * Lists the three symbol kinds: information, warning and error.
 */
namespace PribeTix.Model
{
    public enum Symbol
    {
        Information,
        Warning,
        Error
    }
}
