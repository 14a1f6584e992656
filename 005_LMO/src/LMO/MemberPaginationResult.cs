using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Query pagination results on group members.
    /// </summary>
    public class MemberPaginationResult
    {
        private LicenseManagerService.MemberPaginationResult m_PaginationResult;
        private List<MemberAttributes> m_Members;
        
        /// <summary>
        /// Number of trustees that will be retrieved in a single query.
        /// </summary>
        public int PageSize
        {
            get
            {
                return m_PaginationResult.PageSize;
            }
        }

        /// <summary>
        /// Number of trusteee pages processed/queried.
        /// </summary>
        public int PageNumber
        {
            get
            {
                return m_PaginationResult.PageNumber;
            }
        }

        /// <summary>
        /// Represents the total number of members in the group.
        /// </summary>
        public int TotalNumber
        {
            get
            {
                return m_PaginationResult.TotalNumber;
            }
        }

        /// <summary>
        /// A key that identifies the specific pagination query and is used to
        /// ensure consistency between queries.
        /// </summary>
        public Guid QueryToken
        {
            get
            {
                // Exposes the service's QueryKey under the name QueryToken.
                return m_PaginationResult.QueryKey;
            }
        }

        /// <summary>
        /// Most recently retrieved subset of members. Can include both users and groups.
        /// </summary>
        public List<MemberAttributes> Members
        {
            get
            {
                return m_Members;
            }
        }

        internal MemberPaginationResult(LicenseManagerService.MemberPaginationResult paginationResult)
        {
            m_PaginationResult = paginationResult;
            // Members are converted once, here. A null service list throws at construction, and
            // later changes to that list are not seen through Members.
            m_Members = paginationResult.Members.Select((mmb) => new MemberAttributes(mmb)).ToList();
        }
    }
}
