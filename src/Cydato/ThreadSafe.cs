/*
 * Wraps an event handler so that it always runs on the thread that owns the given control.
 */
namespace Cydato
{
    using System;
    using System.Windows.Forms;



    public static class ThreadSafe
    {
        public static EventHandler<T> EventHandler<T>(Control context, EventHandler<T> handler) where T : EventArgs
        {
            return (sender, args) =>
            {
                if (context.InvokeRequired)
                {
                    Delegate mtd = handler;
                    // Invoke is synchronous, so the raising thread blocks until the UI thread has
                    // run the handler.
                    context.Invoke(mtd, new object[] { sender, args });
                }
                else
                {
                    handler(sender, args);
                }
            };
        }
    }
}
