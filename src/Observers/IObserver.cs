namespace Observers
{
    /// <summary>
    /// An observer interface. Used in conjunction with ISubject<T>.
    /// </summary>
    internal interface IObserver<T>
    {
        /// <summary>
        /// This function is called by the subject to notify the observer.
        /// </summary>
        void UpdateObserver(T data);
    }
}
