/*
 * Abstract base for a unit of work run through DoTask. It carries the cancellation token given at
 * construction and progress values that are stored by key in the notifying base model.
 */
using System.Threading;

namespace Velnodex.Model
{
    public abstract class BaseTask : NotifiableModel
    {
        #region Constructor

        protected BaseTask(object thread, CancellationToken token)
        {
            CancelToken = token;
        }

        #endregion

        #region Public Methods

        public abstract void DoTask();

        #endregion

        #region Properties

        /// <summary>
        /// Read-only after construction; CancellationToken.None means the task can never be
        /// cancelled.
        /// </summary>
        public CancellationToken CancelToken { get; }

        public double Progress
        {
            get { return Get<double>("Progress"); }
            set { Set("Progress", value); }
        }

        public double ProgressTotal
        {
            get { return Get<double>("ProgressTotal"); }
            set { Set("ProgressTotal", value); }
        }

        #endregion
    }
}
