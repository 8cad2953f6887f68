/*
 * Base for loading screens that subscribes to the shared Transition's completion event when
 * constructed and, once the transition finishes, calls the supplied loader with this screen.
 * Dispose removes the subscription once, guarded by the disposed flag, so the shared transition no
 * longer holds a reference to a disposed screen.
 */
using System;
using System.Windows.Forms;
using Armada2526.SharedUI;

namespace Armada2526.FrontEnd {
    class LoadingScreen : FrontEndControlBase {
        public LoadingScreen( string descriptorName, ArmadaFullScreenControl fs, LoadingScreenLoader loader )
            : base( descriptorName, "Loading", fs ) {
            doLoad = loader;
            transitionFinishedHandler = new EventHandler( OnTransitionFinished );
            Transition.Get().TransitionComplete += transitionFinishedHandler;
        }

        bool disposed = false;
        protected override void Dispose( bool disposing ) {
            if( disposed ) return;
            Transition.Get().TransitionComplete -= transitionFinishedHandler;
            disposed = true;
            base.Dispose( disposing );
        }

        /// <summary>
        /// Kept so that Dispose can unsubscribe the same delegate it added.
        /// </summary>
        EventHandler transitionFinishedHandler;
        LoadingScreenLoader doLoad;

        void OnTransitionFinished( object obj, EventArgs args ) {
            doLoad( this );
        }
    }
}
