// Stand-in for the maker's library Cyravo.Pilot.Models.Machine.Update (no registry serves it):
// polls the machine's inputs on its own thread and raises an input's StateChangedEvent when its state changes.
using System;
using System.Threading;

namespace Cyravo.Pilot.Models.Machine.Update
{
    public class Updater
    {
        readonly IMachine m_Machine;
        Thread m_Thread;
        volatile bool m_Stop;

        public Updater(IMachine machine)
        {
            m_Machine = machine;
        }

        public void StartUpdate()
        {
            m_Thread = new Thread(Update);
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        public void StopUpdate()
        {
            m_Stop = true;
            m_Thread.Join();
        }

        void Update()
        {
            while (!m_Stop)
            {
                foreach (KnownEntity entity in Enum.GetValues(typeof(KnownEntity)))
                {
                    MInput input = m_Machine.Get(entity) as MInput;
                    if (input != null)
                    {
                        input.Poll();
                    }
                }
                Thread.Sleep(50);
            }
        }
    }
}
