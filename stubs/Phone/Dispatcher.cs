// Stand-in for Silverlight's System.Windows.Threading.Dispatcher: the actions handed to BeginInvoke
// run in order on one background thread of its own, as they would on the phone's UI thread.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private BlockingCollection<Action> m_Queue = new BlockingCollection<Action>();

        public Dispatcher()
        {
            Thread thread = new Thread(Run);
            thread.Name = "UI";
            thread.IsBackground = true;
            thread.Start();
        }

        public void BeginInvoke(Action a)
        {
            m_Queue.Add(a);
        }

        private void Run()
        {
            foreach (Action a in m_Queue.GetConsumingEnumerable())
            {
                a();
            }
        }
    }
}
