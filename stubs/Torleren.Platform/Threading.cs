// Stand-in for the Torleren.Platform SDK's threading types (Torleren.Platform.Threading).
using System;
using System.Threading;

namespace Torleren.Platform.Threading
{
    /// <summary>The result of an asynchronous platform call; AsyncState carries the caller's state.</summary>
    public interface ICancellableAsyncResult : IAsyncResult
    {
    }

    /// <summary>The result of an asynchronous call that has finished.</summary>
    public class CompletedAsyncResult : ICancellableAsyncResult
    {
        private readonly ManualResetEvent done = new ManualResetEvent(true);

        public CompletedAsyncResult(object asyncState)
        {
            AsyncState = asyncState;
        }

        public object AsyncState { get; private set; }

        public bool IsCompleted
        {
            get { return true; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return done; }
        }
    }
}
