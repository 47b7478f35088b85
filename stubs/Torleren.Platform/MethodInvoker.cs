// Stand-in for the Torleren.Platform SDK's invokers (Torleren.Platform.Threading): the completion
// callback of an asynchronous call and the invokers that run a datasource's work items.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Torleren.Platform.Threading
{
    public delegate void CancellableAsyncCallback(ICancellableAsyncResult result);

    /// <summary>Runs work on behalf of a datasource.</summary>
    public abstract class MethodInvoker
    {
        public abstract void Invoke(Action work);
    }

    /// <summary>Runs the work it is given one at a time, in the order given, on its own thread.</summary>
    public class SerialisedMethodInvoker : MethodInvoker
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public SerialisedMethodInvoker()
        {
            Thread worker = new Thread(() =>
            {
                foreach (Action work in queue.GetConsumingEnumerable())
                {
                    work();
                }
            });
            worker.IsBackground = true;
            worker.Start();
        }

        public override void Invoke(Action work)
        {
            queue.Add(work);
        }
    }
}
