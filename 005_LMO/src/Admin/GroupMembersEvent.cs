namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where group members' attributes are saved with attribute filters
    /// </summary>
    public class GroupMembersEvent : AuditEvent
    {
        private readonly System.Collections.Generic.List<MemberAttributes> m_Members;
        private readonly string m_GroupSID;
        private readonly string m_GroupName;

        /// <summary>
        /// The group's members
        /// </summary>
        public System.Collections.Generic.List<MemberAttributes> Members
        {
            get
            {
                return this.m_Members;
            }
        }

        /// <summary>
        /// The group which contains the members
        /// </summary>
        public string GroupSID
        {
            get
            {
                return this.m_GroupSID;
            }
        }

        /// <summary>
        /// The name of the group which contains the members
        /// </summary>
        public string GroupName
        {
            get
            {
                return this.m_GroupName;
            }
        }

        /// <summary>
        /// The group SID and name come straight from the service event and are not checked here.
        /// </summary>
        internal GroupMembersEvent(LicenseManagerService.GroupMembersEvent membersEvent)
            : base(membersEvent.AuditEvent)
        {
            // Members are wrapped in source order and materialized once by ToList. A null Members
            // collection makes Select throw ArgumentNullException.
            this.m_Members = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(membersEvent.Members, mmb => new MemberAttributes(mmb)));
            this.m_GroupSID = membersEvent.GroupSID;
            this.m_GroupName = membersEvent.GroupName;
        }
    }
}
