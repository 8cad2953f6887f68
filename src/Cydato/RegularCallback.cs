//this sort of scheduler exists specifically so that is can easily be changed to do things like run on a different thread, etc - do not change the interface

using System;
using System.Collections.Generic;

namespace Cydato
{
    /// <summary>
    /// Holds a callback and its interval; LastCallTime starts at construction, so the first call
    /// waits a full interval.
    /// </summary>
    class RegularCallback
    {  
        public delegate bool Callback(int time, RegularCallback cb);


        public RegularCallback(Callback cb, int t)
        {
            ToCall = cb;
            TimeInterval = t;
            LastCallTime = Environment.TickCount;
        }

        public int TimeInterval //in milliseconds
        {
            get;
            set;
        }

        public int LastCallTime  //access to set when we set up the RegularCalback
        {
            get;
            set;
        }

        public Callback ToCall
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Adds and removals are queued and applied in Update, so callbacks may add or remove entries,
    /// including themselves, while the list is being iterated.
    /// </summary>
    class RegularCallbackSet
    {
        List<RegularCallback> callBacks = new List<RegularCallback>();

        // note I need to remove and add because I don't want to mess with the list whilst iterating over it.
        List<RegularCallback> pendingRemovals = new List<RegularCallback>();
        List<RegularCallback> pendingAdds = new List<RegularCallback>();

        public RegularCallbackSet()
        {
        }

        //make the anonymous method a named one so we can remove it
        public RegularCallback Add(RegularCallback.Callback cb, int timeInterval)
        {
            RegularCallback rc = new RegularCallback(cb, timeInterval);
            pendingAdds.Add(rc);
            return rc;
        }

        public RegularCallback Add(RegularCallback cb)
        {
            pendingAdds.Add(cb);
            return cb;
        }

        public void Remove(RegularCallback.Callback cb)
        {
            // Matches by delegate equality, so every registration of the same method on the same
            // target is queued for removal.
            foreach(RegularCallback r in callBacks)
            {
                if(r.ToCall == cb)
                {
                    pendingRemovals.Add(r);
                }
            }
            foreach(RegularCallback r in pendingAdds)
            {
                if(r.ToCall == cb)
                {
                    pendingRemovals.Add(r);
                }
            }
        }

        public void Remove(RegularCallback cb)
        {
            pendingRemovals.Add(cb);
        }

        public void Update()
        {
            if (pendingAdds.Count != 0)
            {
                foreach (RegularCallback r in pendingAdds)
                    callBacks.Add(r);

                pendingAdds.Clear();
            }

            if (pendingRemovals.Count != 0)
            {
                foreach (RegularCallback r in pendingRemovals)
                    callBacks.Remove(r);

                pendingRemovals.Clear();
            }

            bool rem;
            // Elapsed time is computed as a TickCount difference, which still works when the tick
            // count wraps around.
            int t = Environment.TickCount;
            foreach (RegularCallback r in callBacks)
            {
                if ((t - r.LastCallTime) >= r.TimeInterval)
                {
                    // A true return value unregisters the callback after this pass.
                    rem = r.ToCall(t - r.LastCallTime, r);  //pass the time difference is an ms
                    r.LastCallTime = t;
                    if (rem) pendingRemovals.Add(r);
                }
            }

            // Callbacks that asked to stop are removed now rather than on the next pass.
            if (pendingRemovals.Count != 0)
            {
                foreach (RegularCallback r in pendingRemovals)
                    callBacks.Remove(r);

                pendingRemovals.Clear();
            }
        }

    }
}
