/*
 * Defines a property-change event and the delegate type its handlers use.
 */
namespace TelveTix.CoreGraphics
{
    public delegate void PropertyChangedEventHandler(object sender, PropertyChangedEventArgs e);

    public interface INotifyPropertyChanged
    {
        event PropertyChangedEventHandler PropertyChanged;
    }
}
