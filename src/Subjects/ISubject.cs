namespace Subjects
{
    /// <summary>
    /// This interface defines a Subject class that supports being observed by an Observer
    /// of the same type.
    /// </summary>
    internal interface ISubject<T>
    {
        /// <summary>
        /// Register an observer with the subject so it subject may notify it of updates
        /// </summary>
        /// <param name="observer">Observer to register</param>
        void RegisterObserver(Observers.IObserver<T> observer);

        /// <summary>
        /// If an observer wishes to unregister with the subject
        /// </summary>
        void RemoveObserver(Observers.IObserver<T> observer);

        /// <summary>
        /// Notifies the registered observers.
        /// </summary>
        void NotifyObservers(T data);
    }
}
