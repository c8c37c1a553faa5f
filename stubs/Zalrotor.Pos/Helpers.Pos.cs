// Stands in for the Zalrotor POS: items of its dialogs, its resources, and a wait for async void work.
using System;
using System.Threading;
using Zalrotor.Core.Entities;

namespace Zalrotor.Pos.Helpers
{
    public class GenericDisplayable
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }

    public class MultiselectItem : GenericDisplayable
    {
        public MultiselectItem(Article article)
        {
            Title = article.Title;
        }

        public int MaxQuantity { get; set; }
        public int SelectedQuantity { get; set; }
    }

    /// <summary>Counts the async void operations started under it, so that Run waits until they have ended.</summary>
    internal class AsyncOperations : SynchronizationContext
    {
        private int _count;

        public override void OperationStarted()
        {
            lock (this) _count++;
        }

        public override void OperationCompleted()
        {
            lock (this)
            {
                _count--;
                Monitor.PulseAll(this);
            }
        }

        public static void Run(Action action)
        {
            var context = new AsyncOperations();
            var previous = Current;
            SetSynchronizationContext(context);
            try
            {
                action();
            }
            finally
            {
                SetSynchronizationContext(previous);
            }
            lock (context)
                while (context._count > 0)
                    Monitor.Wait(context);
        }
    }
}

namespace Zalrotor.Pos.Properties
{
    public static class Resources
    {
        public static string Wait => "Please wait...";
    }
}
