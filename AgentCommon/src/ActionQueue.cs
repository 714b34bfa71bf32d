/*
 * Runs submitted actions one at a time, in the order they were submitted. They run either on a
 * dedicated thread that the constructor starts, or as a chain of thread-pool work items in which
 * each finished item schedules the next. All state is guarded by locking the queue; waiters
 * recheck after each Pulse or one-second Monitor.Wait timeout. The first exception from an action
 * clears pending work, and later Enqueue and Complete calls then throw with it as the inner
 * exception. Complete closes the queue and blocks until pending actions finish.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace AgentCommon {
    public class ActionQueue {
        readonly Queue<Action> queue;

        readonly bool useThreadPool; // use of ThreadPool 
        readonly Thread workerThread; // ignored if useThreadPool = true
        readonly int capacity;

        bool isRunning;
    	bool isCompleting;

    	Exception error;

        /// <summary>
        /// A capacity of zero or less means unbounded; a positive value makes Enqueue block while
        /// that many actions are waiting. In thread mode isRunning starts true, and only the worker
        /// thread clears it.
        /// </summary>
        public ActionQueue(bool useThreadPool, int capacity)
    	{
    		this.useThreadPool = useThreadPool;
    		this.capacity = capacity;
    		queue = new Queue<Action>();

    		if (!useThreadPool)
    		{
				this.isRunning = true;
    			this.workerThread = new Thread(ProcessQueueThread);
    			workerThread.Start();
    		}
    	}

    	public ActionQueue(bool useThreadPool)
    		: this(useThreadPool, capacity: 0) { }

		public void Enqueue(Action fn)
		{
			if (fn == null)
			{
				throw new ArgumentNullException("fn");
			}

			lock (queue)
			{
				// In pool mode the action that is executing has already left the queue, so it does
				// not count toward capacity.
				while (capacity > 0 && queue.Count >= capacity)
				{
					Monitor.Wait(queue, 1000);
				}

				if (isCompleting)
				{
					throw new InvalidOperationException("Queue has been marked for completion");
				}

				if (error != null)
				{
                    throw new InvalidOperationException("Queue can not accept new actions due to error condition", this.error);
				}

				if (useThreadPool)
				{
					// When no work item is running, the action goes straight to a new pool item
					// without entering the queue. Otherwise it waits in the queue for the running
					// item to schedule it.
					if (!isRunning)
					{
						isRunning = true;
						// Faster https://blogs.msdn.microsoft.com/pfxteam/2007/08/03/using-the-threadpool-with-faster-unsafe-methods/
						ThreadPool.UnsafeQueueUserWorkItem(ProcessQueueWorker, fn);
					}
					else
					{
						queue.Enqueue(fn);
						Monitor.Pulse(queue);
					}
				}
				else
				{
					queue.Enqueue(fn);
					Monitor.Pulse(queue);
				}
			}
		}

		public void Clear()
		{
			lock (queue)
			{
				queue.Clear();
				Monitor.Pulse(queue);
			}
		}

		public void Complete()
		{
			lock (queue)
			{
				this.isCompleting = true;

				while (this.isRunning)
				{
					Monitor.Wait(queue, 1000);
				}

				if (this.error != null)
				{
					throw new InvalidOperationException("Unable to complete queue due to an error condition", this.error);
				}
			}
		}

		public bool IsComplete
		{
			get
			{
				lock (queue)
				{
					return this.isCompleting && !this.isRunning;
				}
			}
		}
        void ProcessQueueWorker(object state)
        {
			var action = (Action)state;

			try
			{
				action();
			}
			catch (Exception e)
			{
				lock (queue)
				{
					this.isRunning = false;
					queue.Clear();
					this.error = e;
					Monitor.Pulse(queue);
				}

				return;
			}

			lock (queue)
			{
				if (queue.Count == 0)
				{
					isRunning = false;
				}
				else {
					// Faster https://blogs.msdn.microsoft.com/pfxteam/2007/08/03/using-the-threadpool-with-faster-unsafe-methods/
					ThreadPool.UnsafeQueueUserWorkItem(ProcessQueueWorker, queue.Dequeue());
				}
					
				Monitor.Pulse(queue);
			}
        }

		void ProcessQueueThread()
		{
			while (true)
			{
				Action action;
				lock (queue)
				{
					while (queue.Count == 0)
					{
						if (this.isCompleting)
						{
							this.isRunning = false;
							return;
						}

						Monitor.Wait(queue, 1000);
					}

					action = queue.Dequeue();
					Monitor.Pulse(queue);
				}

				try
				{
					action();
				}
				catch (Exception e)
				{
					lock (queue)
					{
						this.isRunning = false;
						queue.Clear();
						this.error = e;
						Monitor.Pulse(queue);
					}

					break;
				}
			}
		}
    }
}
