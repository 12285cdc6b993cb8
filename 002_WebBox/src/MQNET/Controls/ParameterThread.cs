using System.Threading;

namespace MQNET.Controls
{
    /// <summary>
    /// Implements a thread with parameter.
    /// </summary>
    public class ParameterThread
    {
        /// <summary>
        /// The callback takes one object argument, which is why TimerCallback serves as the
        /// single-parameter delegate here.
        /// </summary>
        private TimerCallback mCallFunc;
        private object mParameter;
        private Thread mThread;

        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterThread"/> class.
        /// </summary>
        /// <param name="callFunc">The method to thread to execute.</param>
        public ParameterThread(TimerCallback callFunc)
        {
            mCallFunc = callFunc;
            mParameter = null;
            // The thread is created up front, so Start can be called only once on each instance.
            mThread = new Thread(new ThreadStart(ThreadProc));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterThread"/> class.
        /// </summary>
        /// <param name="callFunc">The method to thread to execute.</param>
        /// <param name="parameter">The parameter which will be passed to the method to execute when the thread is started.</param>
        public ParameterThread(TimerCallback callFunc,object parameter)
        {
            mCallFunc = callFunc;
            mParameter = parameter;
            mThread = new Thread(new ThreadStart(ThreadProc));
        }

        /// <summary>
        /// The method which the threads executes.
        /// </summary>
        private void ThreadProc()
        {
            // Runs with whatever parameter was set last, so Start(object) overrides the one given
            // to the constructor.
            mCallFunc(mParameter);
        }

        /// <summary>
        /// Gets the parameter; the parameter which will be passed to the method when the thread is started.
        /// </summary>
        public object Parameter
        {
            get { return mParameter; }
        }

        /// <summary>
        /// Starts the thread.
        /// </summary>
        public void Start()
        {
            mThread.Start();
        }

        /// <summary>
        /// Starts the thread.
        /// </summary>
        /// <param name="parameter">The parameter which will be passed to the method when the thread is started</param>
        public void Start(object parameter)
        {
            // Set the parameter before starting, so the new thread sees the new value.
            mParameter = parameter;
            mThread.Start();
        }

        /// <summary>
        /// Blocks the calling thread until a thread terminates or the optional parameter interval passes. 
        /// </summary>
        /// <param name="msTimeout">Optional. The time (in milliseconds) that the calling thread must wait for any thread to terminate.</param>
        /// <returns>If no thread has returned before parameter expires, the method returns False. 
        /// If any thread returns before the interval passes, the method returns True.</returns>
        public bool Join(int msTimeout)
        {
            return mThread.Join(msTimeout);
        }

        /// <summary>
        /// Terminates this thread.
        /// </summary>
        public void Abort()
        {
            mThread.Abort();
        }
    }
}
