using Newtonsoft.Json;
using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Specifies the audit settings for a specific EventType.
    /// </summary>
    public class EventTypeSetting
    {
        private readonly LicenseManagerService.EventTypeSetting m_EventTypeSetting;

        /// <summary>
        /// Create an instance of EventTypeSetting.
        /// </summary>
        /// <param name="success">Initialize the instance with success of the specific event type that should be enabled.</param>
        /// <param name="failure">Initialize the instance with failure of the specific event type that should be enabled.</param>
        public EventTypeSetting(bool success = true, bool failure = true)
        {
            // The service object must exist before the setters run, because they write straight
            // into it.
            m_EventTypeSetting = new LicenseManagerService.EventTypeSetting();
            this.SuccessEnabled = success;
            this.FailureEnabled = failure;
        }

        /// <summary>
        /// Wraps the server's setting directly, so later changes write through to that same object.
        /// </summary>
        internal EventTypeSetting(LicenseManagerService.EventTypeSetting setting)
        {
            m_EventTypeSetting = setting;
        }

        /// <summary>
        /// Indicates if the success of EventType should be recorded.
        /// </summary>
        public bool SuccessEnabled
        {
            get { return m_EventTypeSetting.SuccessEnabled; }
            set { m_EventTypeSetting.SuccessEnabled = value; }
        }

        /// <summary>
        /// Indicates if the failure of EventType should be recorded.
        /// </summary>
        public bool FailureEnabled
        {
            get { return m_EventTypeSetting.FailureEnabled; }
            set { m_EventTypeSetting.FailureEnabled = value; }
        }
    }

    /// <summary>
    /// Maps EventType to its corresponding EventTypeSetting.
    /// </summary>
    public class EventTypeSettingsMap : Dictionary<int, EventTypeSetting>
    {
        /// <summary>
        /// Create an instance of EventTypeSettingsMap;
        /// </summary>
        public EventTypeSettingsMap()
        {
        }

        /// <summary>
        /// Add an EventType to the collection with specified setting.
        /// </summary>
        /// <param name="eventType"></param>
        /// <param name="setting"></param>
        public new void Add(int eventType, EventTypeSetting setting)
        {
            // A duplicate eventType is silently ignored and the first setting kept. Because of the
            // new keyword, calls made through a Dictionary reference use the base Add, which
            // throws on duplicates.
            if (!ContainsKey(eventType))
            {
                this[eventType] = setting;
            }
        }

        /// <summary>
        /// Enable recording of the success of an existing EventType.
        /// </summary>
        /// <param name="eventType"></param>
        public void EnableSuccessEvent(int eventType)
        {
            // Does nothing for an event type that has not been added. It never creates an entry.
            if (ContainsKey(eventType))
            {
                this[eventType].SuccessEnabled = true;
            }
        }

        /// <summary>
        /// Enable recording of the failure of an existing EventType.
        /// </summary>
        /// <param name="eventType"></param>
        public void EnableFailureEvent(int eventType)
        {
            if (ContainsKey(eventType))
            {
                this[eventType].FailureEnabled = true;
            }
        }

        /// <summary>
        /// Disable recording of the failure of an existing EventType.
        /// </summary>
        /// <param name="eventType"></param>
        public void DisableFailureEvent(int eventType)
        {
            if (ContainsKey(eventType))
            {
                this[eventType].FailureEnabled = false;
            }
        }

        /// <summary>
        /// Disable recording of the success of an existing EventType.
        /// </summary>
        /// <param name="eventType"></param>
        public void DisableSuccessEvent(int eventType)
        {
            if (ContainsKey(eventType))
            {
                this[eventType].SuccessEnabled = false;
            }
        }
    }

}
