// Stand-in for the WinUI dispatcher, application resources and brushes, which only Windows has: a
// DispatcherQueue is a first-in first-out queue run on its own thread, with a SynchronizationContext
// that posts to it, so awaits on that thread come back to it as they do on a UI thread.
using System.Collections.Concurrent;

namespace Microsoft.UI.Dispatching
{
    public delegate void DispatcherQueueHandler();

    public sealed class DispatcherQueue
    {
        [ThreadStatic] private static DispatcherQueue? _current;
        private readonly BlockingCollection<DispatcherQueueHandler> _work = new();

        public static DispatcherQueue GetForCurrentThread() => _current!;

        public bool TryEnqueue(DispatcherQueueHandler callback)
        {
            _work.Add(callback);
            return true;
        }

        internal void Run()
        {
            _current = this;
            SynchronizationContext.SetSynchronizationContext(new QueueContext(this));
            foreach (var callback in _work.GetConsumingEnumerable()) callback();
        }

        private sealed class QueueContext(DispatcherQueue queue) : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object? state) => queue.TryEnqueue(() => d(state));
        }
    }

    public sealed class DispatcherQueueController
    {
        public DispatcherQueue DispatcherQueue { get; } = new();

        public static DispatcherQueueController CreateOnDedicatedThread()
        {
            var controller = new DispatcherQueueController();
            new Thread(controller.DispatcherQueue.Run) { IsBackground = true }.Start();
            return controller;
        }
    }
}

namespace Microsoft.UI.Xaml
{
    public class Application
    {
        public static Application Current { get; } = new();
        public ResourceDictionary Resources { get; } = new();
    }

    public class ResourceDictionary : Dictionary<object, object> { }
}

namespace Microsoft.UI.Xaml.Media
{
    public class Brush
    {
        public double Opacity { get; set; } = 1.0;
    }

    public class SolidColorBrush(Windows.UI.Color color) : Brush
    {
        public Windows.UI.Color Color { get; } = color;
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A, R, G, B;
    }
}
