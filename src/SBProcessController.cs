using System;
using System.Diagnostics;
using System.Threading;

namespace SoundBiteClient
{
    /// <summary>
    /// Keeps the analysis service at idle priority, so the background analysis yields to the
    /// user's work. run() loops on the controller thread until that thread is aborted at Quit.
    /// </summary>
    public class SBProcessController
    {
        private const int CHECK_INTERVAL_MS = 3000;

        public void run()
        {
            while (true)
            {
                foreach (Process serverProc in Process.GetProcessesByName("sbwebserver"))
                {
                    // The process may exit meanwhile; that error is logged and the others still
                    // get checked.
                    try
                    {
                        if (serverProc.PriorityClass != ProcessPriorityClass.Idle)
                        {
                            serverProc.PriorityClass = ProcessPriorityClass.Idle;
                            Console.WriteLine("Set sbwebserver " + serverProc.Id + " to idle priority.");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Exception while setting sbwebserver priority : " + e.ToString());
                    }
                }
                Thread.Sleep(CHECK_INTERVAL_MS);
            }
        }
    }
}
