/*
 * A first-in, first-out list of commands shared between threads. Write adds to the end and Read
 * takes from the front. Both lock on the instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using ProcessMessaging;

namespace ElveDex
{
    public class SyncCommandList
    {
        private List<Command> commands = new List<Command>();
        private bool inUseFlag;

        /// <summary>
        /// Reads Count without taking the lock, so under concurrent use the answer can be out of
        /// date by the time Read runs.
        /// </summary>
        public bool HasCommand()
        {
            return (commands.Count > 0);
        }

        public void Write(Command c)
        {
            lock (this)
            {
                if (inUseFlag)
                {
                    Monitor.Wait(this);
                }
                inUseFlag = true;

                commands.Add(c);

                Monitor.Pulse(this);
                inUseFlag = false;
            }
        }

        /// <summary>
        /// Callers should check HasCommand first, because on an empty list ElementAt(0) throws.
        /// </summary>
        public Command Read()
        {
            lock (this)
            {
                if (inUseFlag)
                {
                    Monitor.Wait(this);
                }
                inUseFlag = true;

                Command c = commands.ElementAt(0);

                commands.RemoveAt(0);

                Monitor.Pulse(this);
                inUseFlag = false;

                return c;
            }
        }
    }
}
