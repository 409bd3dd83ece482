using CommunityToolkit.Mvvm.ComponentModel;

namespace ServiceCredentials.ViewModel
{
    /// <summary>
    /// Base of the view models shown as tabs; MainViewModel finds each tab by its ViewModelId.
    /// </summary>
    public abstract class ViewModelBaseWithId : ObservableObject
    {
        public virtual int ViewModelId { get; set; }

        /// <summary>
        /// Raised before a Pro-only action; the subscriber sets CanContinue.
        /// </summary>
        public event EventHandler<ProOnlyEventArgs>? ProVersionOnly;

        /// <summary>
        /// Asks the subscribers whether the current licence allows a Pro-only action. Without a
        /// subscriber the action does not go on.
        /// </summary>
        protected bool CanUseProFeature(string proOnlyMessage)
        {
            var args = new ProOnlyEventArgs { ProOnlyMessage = proOnlyMessage };
            ProVersionOnly?.Invoke(this, args);
            return args.CanContinue;
        }
    }
}
