// Test stand-ins, not the real types: just the WPF and event-log members that the linked
// sources of src/ call, so that they compile and run here. The app itself uses WPF and the
// System.Diagnostics.EventLog reader, which cannot read a log on this machine.
namespace System.Windows
{
    public enum MessageBoxButton { OK }
    public enum MessageBoxImage { Warning }

    /// <summary>Shows nothing.</summary>
    public static class MessageBox
    {
        public static void Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) { }
    }
}

namespace System.Windows.Media
{
    public readonly record struct Color(byte R, byte G, byte B)
    {
        public static Color FromRgb(byte r, byte g, byte b) => new(r, g, b);
    }

    public abstract class Brush { }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) => Color = color;
        public Color Color { get; }
    }

    public static class Brushes
    {
        public static readonly Brush Black = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        public static readonly Brush Transparent = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        public static readonly Brush Red = new SolidColorBrush(Color.FromRgb(255, 0, 0));
        public static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(0, 0, 255));
    }
}

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName }

    public sealed class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query) { }
    }

    public sealed class EventRecord : IDisposable
    {
        public DateTime? TimeCreated { get; init; }
        public int Id { get; init; }
        public void Dispose() { }
    }

    /// <summary>Serves the (time, event id) list that a test sets, in that order.</summary>
    public sealed class EventLogReader : IDisposable
    {
        public static List<(DateTime Time, int Id)> Events = new();
        private int next;

        public EventLogReader(EventLogQuery query) { }

        public EventRecord? ReadEvent() =>
            next < Events.Count ? new EventRecord { TimeCreated = Events[next].Time, Id = Events[next++].Id } : null;

        public void Dispose() { }
    }
}
