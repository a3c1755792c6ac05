using System.Windows.Markup;

namespace PribeTix.View
{
    /// <summary>
    /// Lets a converter be written inline in XAML, e.g. Converter={view:TypeOfDirectoryConverter}.
    /// </summary>
    public abstract class BaseConverter : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
