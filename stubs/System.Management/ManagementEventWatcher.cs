// Stands in for Windows' WMI (System.Management; Mono's throws NotImplementedException): queries and event watchers.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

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

    public class EventArrivedEventArgs : EventArgs
    {
    }

    // answers __InstanceCreationEvent and __InstanceDeletionEvent queries as Windows does for classes without an event provider:
    // every WITHIN interval it reads the instances of the scope's namespace that the WHERE clause takes as TargetInstance,
    // tells them apart by their key properties, and raises EventArrived once for each that appeared or went away since the last read
    public class ManagementEventWatcher : IDisposable
    {
        private readonly object _gate = new object();
        private EventArrivedEventHandler _handlers;
        private Wql _wql;
        private HashSet<string> _seen;
        private Timer _timer;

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

        public void Start()
        {
            Wql wql = new Wql(Query?.QueryString);
            if (!(IsCreation(wql) || wql.ClassName.Equals("__InstanceDeletionEvent", StringComparison.OrdinalIgnoreCase)) || wql.Within <= TimeSpan.Zero)
            {
                throw new ManagementException("Invalid query");
            }
            lock (_gate)
            {
                Stop();
                _wql = wql;
                _seen = Read();
                _timer = new Timer(Poll, null, wql.Within, wql.Within);
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
            _handlers = null;
        }

        private static bool IsCreation(Wql wql)
        {
            return wql.ClassName.Equals("__InstanceCreationEvent", StringComparison.OrdinalIgnoreCase);
        }

        private HashSet<string> Read()
        {
            return new HashSet<string>(WmiRepository.Instances(Scope.Namespace, null)
                .Where(o => _wql.Where(new ManagementBaseObject { ClassName = _wql.ClassName, Props = { new PropertyData("TargetInstance", o, false) } }))
                .Select(o => o.InstancePath().Path), StringComparer.OrdinalIgnoreCase);
        }

        // the handlers run outside the lock, so that one may stop or restart the watcher
        private void Poll(object state)
        {
            int changes;
            lock (_gate)
            {
                if (_timer == null)
                {
                    return;
                }
                HashSet<string> now;
                try
                {
                    now = Read();
                }
                catch (Exception e) when (e is IOException || e is XmlException)
                {
                    // the file is being written: the next read takes it
                    return;
                }
                changes = IsCreation(_wql) ? now.Count(p => !_seen.Contains(p)) : _seen.Count(p => !now.Contains(p));
                _seen = now;
            }
            for (int i = 0; i < changes; i++)
            {
                _handlers?.Invoke(this, new EventArrivedEventArgs());
            }
        }
    }
}
