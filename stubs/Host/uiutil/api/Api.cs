// Stand-in for the host program's API (namespace com.sap.nw.nwbc.uiutil.api): only what src/ uses.
using System;
using System.Collections.Concurrent;
using System.Threading;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.uiutil.api
{
    /// <summary>Work for an StaThread: gets its state and the arguments given to BeginRun/Run.</summary>
    public delegate void TaskDelegate(TaskState state, object[] args);

    public class Task
    {
        public Task(TaskDelegate work)
        {
            Work = work;
        }

        public TaskDelegate Work { get; private set; }
    }

    /// <summary>The progress of one queued task; Finished is raised once it has run (at once for a late subscriber).</summary>
    public class TaskState
    {
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private EventHandler _finished;

        public bool IsFinished { get; private set; }
        public Exception Exception { get; private set; }

        public event EventHandler Finished
        {
            add
            {
                bool runNow;
                lock (this)
                {
                    runNow = IsFinished;
                    if (!runNow) _finished += value;
                }
                if (runNow) value(this, EventArgs.Empty);
            }
            remove { lock (this) _finished -= value; }
        }

        public void Wait() { _done.WaitOne(); }

        internal void Finish(Exception e)
        {
            EventHandler handlers;
            lock (this)
            {
                Exception = e;
                IsFinished = true;
                handlers = _finished;
                _finished = null;
            }
            _done.Set();
            if (handlers != null) handlers(this, EventArgs.Empty);
        }
    }

    /// <summary>One dedicated (STA where supported) background thread that runs queued tasks in order.</summary>
    public class StaThread
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public StaThread(string name)
        {
            Name = name;
            _thread = new Thread(Loop) { Name = name, IsBackground = true };
            try { _thread.SetApartmentState(ApartmentState.STA); } catch (Exception) { /* not supported on this platform */ }
            _thread.Start();
        }

        public string Name { get; private set; }

        private void Loop()
        {
            foreach (Action action in _queue.GetConsumingEnumerable())
                action();
        }

        public bool IsSameThread() { return Thread.CurrentThread == _thread; }

        /// <summary>Queues the task and returns at once.</summary>
        public TaskState BeginRun(Task task, params object[] args)
        {
            return BeginRun(task.Work, args);
        }

        public TaskState BeginRun(TaskDelegate work, params object[] args)
        {
            var state = new TaskState();
            _queue.Add(() =>
            {
                Exception error = null;
                try { work(state, args); }
                catch (Exception e) { error = e; Log.LogException(e, "Task on thread " + Name + " failed"); }
                state.Finish(error);
            });
            return state;
        }

        /// <summary>Runs the task on this thread and waits for it (inline when called on this thread); rethrows its exception.</summary>
        public void Run(Task task, params object[] args)
        {
            Run(task.Work, args);
        }

        public void Run(TaskDelegate work, params object[] args)
        {
            if (IsSameThread())
            {
                work(new TaskState(), args);
                return;
            }
            TaskState state = BeginRun(work, args);
            state.Wait();
            if (state.Exception != null)
                throw new InvalidOperationException("Task on thread " + Name + " failed", state.Exception);
        }
    }

    public static class UI
    {
        /// <summary>The UI thread.</summary>
        public static readonly StaThread Thread = new StaThread("UI");
    }
}
