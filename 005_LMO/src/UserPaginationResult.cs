using System.Collections.Generic;
using System.Linq;

using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a result of one page of the user pagination
    /// </summary>
    public class UserPaginationResult
    {
        /// <summary>
        /// Totals and the partial flag are read live from the service result and are not copied.
        /// </summary>
        readonly LicenseManagerService.UserPaginationResult m_PaginatinResult;
        readonly List<User> m_Users;

        /// <summary>
        /// The total number of matched users. This number may be beyond the max number and is non-zero only when IsPartialResult is true
        /// </summary>
        public int TotalNumber { get { return m_PaginatinResult.TotalNumber; } }

        /// <summary>
        /// Indicating whether the result is partial result. See comments for IsPartialResult in UserPagingResult in LMS service.
        /// </summary>
        public bool IsPartialResult { get { return m_PaginatinResult.IsPartialResult; } }

        /// <summary>
        /// The matched users in this page
        /// </summary>
        public List<User> Users { get { return m_Users; } }

        internal UserPaginationResult(Database database, LicenseManagerService.UserPaginationResult paginationResult)
        {
            m_PaginatinResult = paginationResult;
            // Users are wrapped once here, in page order. Users returns this same mutable list, so
            // changes made by callers persist. A null Users collection makes Select throw.
            m_Users = paginationResult.Users.Select((user) => User.Create(database, user)).ToList();
        }
    }
}
