/*
 * Base class that gives a derived type a logger chosen for T from the given namespace's
 * environment. It adds error and warning helpers that do nothing when no logger is set, and
 * INotifyPropertyChanged support. Set compares with the default equality comparer, assigns, and
 * raises PropertyChanged while holding a lock on the instance. The property name comes from the
 * caller by default.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Collections.Generic;
using System;

namespace DraleRel.shared.CrossCuttingConcerns
{
    class LoggableBase<T> : INotifyPropertyChanged
    {
        /// <summary>
        /// The logger is static per closed generic type, so every constructor call replaces the
        /// logger shared by all instances with the same T.
        /// </summary>
        protected static IDiagnosticLog m_log;
        protected string m_nameSpace;
        public LoggableBase(string nameSpace)
        {
            m_nameSpace = nameSpace;
            m_log = InstanceManager.Environment[m_nameSpace].GetLogger<T>();
        }

        protected void SafelyLogError(Exception ex)
        {
            if (m_log != null)
            {
                m_log.Error(ex.ToString());
            }
        }

        protected void SafelyLogError(string error)
        {
            if (m_log != null)
            {
                m_log.Error(error);
            }
        }

        protected void SafelyLogWarning(string error)
        {
            if (m_log != null)
            {
                m_log.Warn(error);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            // Copying the handler to a local first means an unsubscribe between the check and the
            // call cannot make it null.
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected bool Set<U>(ref U field, U value, [CallerMemberName] string propertyName = null)
        {
            // The event is raised while this lock is held, so handlers run under it.
            lock (this)
            {
                // An equal value returns false and raises no event; for example, setting 5 over 5
                // changes nothing.
                if (EqualityComparer<U>.Default.Equals(field, value))
                {
                    return false;
                }

                field = value;
                RaisePropertyChanged(propertyName);

                return true;
            }
        }

        protected U Get<U>(U value)
        {
            lock (this)
            {
                return value;
            }
        }
    }
}
