using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Describes an audit event happened in the license manager. The event log schema
    /// in each database keeps the latest N events only (N is configurable),
    /// whereas the server always record events in a flat log file without bound.
    /// </summary>
    public class AuditEvent
    {
        /// <summary>
        /// Gets the unique identifier of the event. It can be used for disambiguation between identical events.
        /// </summary>
        public Guid EventUuid => m_AuditEvent.EventUuid;

        /// <summary>
        /// Gets the event time in UTC.
        /// </summary>
        public DateTime EventTime => m_AuditEvent.EventTime;

        /// <summary>
        /// Gets the SID of the identity of the operator.
        /// </summary>
        public string OperatorSID => m_AuditEvent.SID;

        /// <summary>
        /// Gets the name of the identity of the operator.
        /// </summary>
        public string OperatorName => m_AuditEvent.Name;

        /// <summary>
        /// Gets a flag indicating whether the operator's prinicipal claim is the Process principal.
        /// </summary>
        public bool IsProcessPrincipal => m_AuditEvent.IsProcessPrincipal;

        /// <summary>
        /// Gets the auditing object type of the subject object.
        /// </summary>
        public AuditObject AuditObjectType => (AuditObject)m_AuditEvent.AuditObject;

        /// <summary>
        /// Gets the auditing object class of the subject object.
        /// </summary>
        public AuditObject AuditObjectClass => (AuditObject)m_AuditEvent.AuditClass;

        /// <summary>
        /// Gets the "flattened" collection of event types associated with this event.
        /// </summary>
        public List<EventType> EventTypes => m_AuditEvent.EventTypes.Select(lmEventType => (EventType)lmEventType).ToList();

        /// <summary>
        /// Gets a flag indicating whether this event is a failed event.
        /// This flag is not externally settable. There are essentially two taxonomies of
        /// events: success events "xxx_xxxx_OK", whereas on the other hand failure events
        /// "xxx_xxxx_Failed". There are a handful exceptions that do not conform to this pattern
        /// (notably UserRemovedFromGroup and GroupUpdated). This property returns whether
        /// this event falls into the second taxonomy.
        /// </summary>
        public bool IsFailureEvent { get { return m_AuditEvent.IsFailureEvent; } }

        /// <summary>
        /// Readonly and set only in the constructor, so every property reads the same service
        /// object. EventTypes builds a new list on each access.
        /// </summary>
        private readonly LicenseManagerService.AuditEvent m_AuditEvent;

        /// <summary>
        /// Constructs an instance of an object that contains the auditing information
        /// of the specified event, according to the underlying arrays on the server.
        /// </summary>
        /// <param name="auditEvent">The underling auditing information.</param>
        protected AuditEvent(LicenseManagerService.AuditEvent auditEvent)
        {
            // Protected, so events are built only through the subclasses below.
            m_AuditEvent = auditEvent;
        }
    }

    public class MailNotificationTemplateEvent : AuditEvent
    {
        private readonly MailNotificationTemplate m_MailTemplate;

        public MailNotificationTemplate MailTemplate => m_MailTemplate;

        internal MailNotificationTemplateEvent(LicenseManagerService.MailNotificationTemplateEvent templateEvent) : base(templateEvent.AuditEvent)
        {
            // The template is wrapped with a new Database instance, not the one the event was read
            // from. Any call made through MailTemplate goes through that fresh instance.
            m_MailTemplate = new MailNotificationTemplate(new Database(), templateEvent.MailNotificationTemplate);
        }
    }

    public class MailServerEvent : AuditEvent
    {
        private readonly MailServer m_MailServer;
        public MailServer MailServer => m_MailServer;

        internal MailServerEvent(LicenseManagerService.MailServerEvent serverEvent) : base(serverEvent.AuditEvent)
        {
            // The same new-Database rule applies to the mail server wrapper.
            m_MailServer = new MailServer(new Database(), serverEvent.MailServer);
        }
    }

    public class UserEvent : AuditEvent
    {
        private readonly User m_User;
        public User User => m_User;

        private readonly string m_ProviderName;
        public string ProviderName => m_ProviderName;

        internal UserEvent(LicenseManagerService.UserEvent userEvent) : base(userEvent.AuditEvent)
        {
            // The user is built through User.Create rather than a constructor, again with a new
            // Database instance.
            m_User = User.Create(new Database(), userEvent.User);
            m_ProviderName = userEvent.ProviderName;
        }
    }

    public class DeviceEvent : AuditEvent
    {
        private readonly Device m_Device;
        public Device Device => m_Device;

        internal DeviceEvent(LicenseManagerService.DeviceEvent deviceEvent) : base(deviceEvent.AuditEvent)
        {
            m_Device = new Device(new Database(), deviceEvent.Device);
        }
    }

    public class GroupEvent : AuditEvent
    {
        private readonly Group m_Group;
        public Group Group => m_Group;

        internal GroupEvent(LicenseManagerService.GroupEvent groupEvent) : base(groupEvent.AuditEvent)
        {
            m_Group = new Group(new Database(), groupEvent.Group);
        }
    }

    public class MasterLicenseEvent : AuditEvent
    {
        private Guid m_OldLicenseUuid;
        public Guid OldLicenseUuid => m_OldLicenseUuid;

        private Guid m_NewLicenseUuid;
        public Guid NewLicenseUuid => m_NewLicenseUuid;

        internal MasterLicenseEvent(LicenseManagerService.MasterLicenseEvent licenseEvent) : base(licenseEvent.AuditEvent)
        {
            m_OldLicenseUuid = licenseEvent.OldGuid;
            // Both UUIDs are copied as given, with no check that they differ or are non-empty.
            m_NewLicenseUuid = licenseEvent.NewGuid;
        }
    }

    public class MasterLicenseAutoRenewEvent : AuditEvent
    {
        private readonly LicenseRenewalStatus m_Status;
        public LicenseRenewalStatus Status => m_Status;

        internal MasterLicenseAutoRenewEvent(LicenseManagerService.MasterLicenseAutoRenewEvent licenseRenewEvent) : base(licenseRenewEvent.AuditEvent)
        {
            // The int is cast to LicenseRenewalStatus without validation, so undefined values pass
            // through.
            m_Status = (LicenseRenewalStatus)licenseRenewEvent.Status;
        }
    }

    public class ApplicationEvent : AuditEvent
    {
        private readonly Application m_Application;
        public Application Application => m_Application;

        private readonly string m_HostName;
        public string HostName => m_HostName;

        internal ApplicationEvent(LicenseManagerService.ApplicationEvent applicationEvent) : base(applicationEvent.AuditEvent)
        {
            // The wrapper starts with no pending changes. Any Register, Update or license call on
            // it goes through the new Database instance.
            m_Application = new Application(new Database(), applicationEvent.Application);
            m_HostName = applicationEvent.HostName;
        }
    }

    public class HostEvent : AuditEvent
    {
        private readonly Host m_Host;
        public Host Host => m_Host;

        internal HostEvent(LicenseManagerService.HostEvent hostEvent) : base(hostEvent.AuditEvent)
        {
            m_Host = new Host(new Database(), hostEvent.Host);
        }
    }

    public class IdentityProviderEvent : AuditEvent
    {
        private readonly IdentityProvider m_IdentityProvider;
        public IdentityProvider IdentityProvider => m_IdentityProvider;

        /// <summary>
        /// This overload lets the caller pass the database the event came from, so the provider's
        /// calls go there. The other overload falls back to a new Database.
        /// </summary>
        internal IdentityProviderEvent(LicenseManagerService.IdentityProviderEvent providerEvent, Database database) : base(providerEvent.AuditEvent)
        {
            m_IdentityProvider = new IdentityProvider(database, providerEvent.IdentityProvider);
        }

        internal IdentityProviderEvent(LicenseManagerService.IdentityProviderEvent providerEvent)
            : this(providerEvent, new Database())
        {
        }
    }
}
