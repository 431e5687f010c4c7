// Stands in for Windows' WMI (System.Management; Mono's throws NotImplementedException): queries and event watchers.
using System.Globalization;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery()
        {
        }

        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public virtual string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        // a class name alone selects all of its instances
        public SelectQuery(string queryOrClassName)
            : base(queryOrClassName.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase) ? queryOrClassName : "select * from " + queryOrClassName)
        {
        }
    }

    public class EventQuery : ObjectQuery
    {
    }

    public class WqlEventQuery : EventQuery
    {
        public WqlEventQuery()
        {
        }

        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            EventClassName = eventClassName;
            WithinInterval = withinInterval;
            Condition = condition;
        }

        public string EventClassName { get; set; }

        public TimeSpan WithinInterval { get; set; }

        public string Condition { get; set; }

        public override string QueryString
        {
            get
            {
                return "select * from " + EventClassName
                    + (WithinInterval > TimeSpan.Zero ? " within " + WithinInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture) : string.Empty)
                    + (string.IsNullOrEmpty(Condition) ? string.Empty : " where " + Condition);
            }
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    // events would carry the new instance; a repository of a machine at rest raises none
    public class EventArrivedEventArgs : EventArgs
    {
    }

    public class ManagementEventWatcher : IDisposable
    {
        private EventArrivedEventHandler _handlers;
        private bool _started;

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            Scope = scope;
            Query = query;
        }

        public ManagementScope Scope { get; set; }

        public EventQuery Query { get; set; }

        public event EventArrivedEventHandler EventArrived
        {
            add { _handlers += value; }
            remove { _handlers -= value; }
        }

        // subscribes to the query's events: the query must parse; the repository never changes, so no event arrives
        public void Start()
        {
            new Wql(Query?.QueryString);
            _started = true;
        }

        public void Stop()
        {
            _started = false;
        }

        public void Dispose()
        {
            if (_started)
            {
                Stop();
            }
            _handlers = null;
        }
    }
}
