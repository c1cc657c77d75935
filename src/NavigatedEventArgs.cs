/*
 * Carries the previous and current view models of a navigation; both setters are internal.
 */
#region

using System;
using GalaSoft.MvvmLight;

#endregion

namespace Velnodex.Model {
    public class NavigatedEventArgs : EventArgs {
        public ViewModelBase PreviousView { get; internal set; }

        public ViewModelBase CurrentView { get; internal set; }
    }
}
