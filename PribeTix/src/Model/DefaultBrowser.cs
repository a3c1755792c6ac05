/*
 * Plain holder for a browser's name and executable, both nullable.
 */
namespace PribeTix.Model;

public class DefaultBrowser
{
    public string? Name { get; set; }
    public string? Exe { get; set; }
}
