/// <summary>
/// Holds two cancellation flags for callers to set and poll; Cancel, which subclasses may override,
/// sets only IsCancelling, and IsCancelled changes only through its setter.
/// </summary>
public class CancelContext
    {
        private bool isCancelling = false;
        private bool isCancelled = false;

        public CancelContext()
        {
        }

        public virtual void Cancel()
        {
            IsCancelling = true;
        }

        public bool IsCancelling
        {
            get { return isCancelling; }
            set { isCancelling = value; }
        }

        public bool IsCancelled
        {
            get { return isCancelled; }
            set { isCancelled = value; }
        }
    }
