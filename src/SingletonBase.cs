namespace utilities
{
    /// <example>
    /// thread safe
    /// 
    /// cause of lazy mode and thread-safe issue
    /// </example>
    public class SingletonBase
    {
        private static SingletonBase _instance;
        private static readonly object _mutex = new object();

        protected SingletonBase()
        {
        }
        public static SingletonBase Instance
        {
            get
            {
                // Every read takes the lock, so only one instance is ever created.
                lock (_mutex)
                {
                    if (_instance == null)
                    {
                        _instance = new SingletonBase();
                    }
                    return _instance;
                }
            }
        }
    }
    /// <example>
    /// Singleton<FancierFoo>.Instance.Bar();
    /// 
    /// Thread Safe
    /// </example>
    public abstract class Singleton<T> where T : class, new()
    {
        /// <summary>
        /// Statics are per closed generic type, so each T gets its own lock and instance.
        /// </summary>
        private static readonly object _mutex = new object();
        private static T _instance;

        protected Singleton()
        {
        }

        /// <summary>
        /// Lazily created instance, guarded by a double-checked lock
        /// </summary>
        /// <value>
        /// The _instance.
        /// </value>

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_mutex)
                    {
                        // Re-checked inside the lock because two threads can both pass the outer
                        // check; without this, the second would replace the first instance.
                        if (_instance == null)
                        {
                            _instance = new T();
                        }
                    }
                }

                return _instance;
            }
        }
    }
}
