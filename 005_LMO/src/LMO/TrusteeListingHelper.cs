using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
  /// <summary>
  /// Used as a helper to the detailed selection of users and groups
  /// Helper to select parameters on calls to ListUsersAndGroups
  /// Whether this is to perform a fresh query, or to continue an
  /// existing query is achieved using the exception paramaters.
  /// <br/>
  /// The query token is used to continue or expand an existing query.
  /// In that case, all of the other parameters are ignored (but can
  /// be present without effect).  This key is obtained from the
  /// QueryKey member of the TrusteeListingHelper returned by the
  /// previous call to ListUsersAndGroups.
  /// </summary>
  public class TrusteeListingHelper
  {
    #region members
    /// <summary>
    /// This single instance is reused: each read of ListingObject overwrites its arrays instead of
    /// creating a new object.
    /// </summary>
    readonly LicenseManagerService.TrusteeListingHelper m_Object = null;
    List<QueryCondition> m_QueryConditions = null;
    List<SortCondition> m_OrderByList = null;

    #endregion members

    #region Ctor

    public TrusteeListingHelper()
    {
      m_Object = new LicenseManagerService.TrusteeListingHelper();
      // Both lists start empty, so an untouched helper sends empty arrays rather than null.
      m_OrderByList = new List<SortCondition>();
      m_QueryConditions = new List<QueryCondition>();
    }

    #endregion

    /// <summary>
    /// Maximum number of trustees to return for each class
    /// of trustee. There can be another PageSize users
    /// and PageSize groups, so the call to ListUsersAndGroups
    /// can return up to 2 * this member of trustees per call.
    /// </summary>
    public int PageSize
    {
      get
      {
        // With PageSize 50, one call can return up to 50 users plus 50 groups, 100 trustees in
        // all.
        return m_Object.PageSize;
      }
      set
      {
        m_Object.PageSize = value;
      }
    }

    /// <summary>
    /// 1 based index of the result page to return.  Pages
    /// overlap, so successive page numbers will return
    /// results that overlap with the pages already returned.
    /// </summary>
    public int PageNumber
    {
      get
      {
        return m_Object.PageNumber;
      }
      set
      {
        m_Object.PageNumber = value;
      }
    }

    /// <summary>
    /// Token to continue an existing query.  A query was
    /// running on the database service and the results put
    /// in a cache.  This token was the key to the cache
    /// entry, and the cached query results are indexed
    /// by this new key.  Old queries are removed from
    /// the cache after a set time of inactivity.
    /// <br/>
    /// This member has the same value as <see cref="QueryKey"/>
    /// </summary>
    public Guid QueryToken
    {
      get
      {
        // QueryToken and QueryKey share one field, so setting either one changes both.
        return m_Object.QueryKey;
      }
      set
      {
        m_Object.QueryKey = value;
      }
    }

    /// <summary>
    /// Token to continue an existing query.  A query was
    /// running on the database service and the results put
    /// in a cache.  This token was the key to the cache
    /// entry, and the cached query results are indexed
    /// by this new key.  Old queries are removed from
    /// the cache after a set time of inactivity.
    /// <br/>
    /// This member has the same value as <see cref="QueryToken"/>
    /// </summary>
    public Guid QueryKey
    {
      get { return m_Object.QueryKey; }
      set { m_Object.QueryKey = value; }
    }

    /// <summary>
    /// Only return Users and Groups that have these flags.  If set to
    /// TrusteeFlags.TTY_NONE, no filtering is done on the flags.
    /// </summary>
    public int ExclusiveFlags
    {
      get { return m_Object.ExclusiveFlags; }
      set { m_Object.ExclusiveFlags = value; }
    }

    /// <summary>
    /// Only return Users and Groups that don't have any of these flags.  If set to
    /// TrusteeFlags.TTY_NONE, no filtering is done on the flags.
    /// </summary>
    public int InclusiveFlags
    {
      get { return m_Object.InclusiveFlags; }
      set { m_Object.InclusiveFlags = value; }
    }

    /// <summary>
    /// List of conditions the trustees must satisfy.
    /// </summary>
    public List<QueryCondition> QueryConditions
    {
      get { return m_QueryConditions; }
      // Replacing the list is allowed, but a null list breaks ListingObject; pass an empty list to
      // mean no conditions.
      set { m_QueryConditions = value; }
    }

    /// <summary>
    /// List of rules to sort the trustees.  Default Trustee
    /// sorting is on the trustee name.  Additional ordering rules
    /// can be specified here.
    /// <br/>
    /// As the web service API is generated from a WSDL file and
    /// no class structure can be preserved from the LMO assembly,
    /// the class QueryCondition.SortCondition cannot be used
    /// in this context.  Instead use the alias SortCondition
    /// </summary>
    public List<SortCondition> OrderByList
    {
      get { return m_OrderByList; }
      // Same rule as QueryConditions: must not be null when ListingObject is read.
      set { m_OrderByList = value; }
    }

    #region Implementation
    internal LicenseManagerService.TrusteeListingHelper ListingObject
    {
      get
      {
        // The arrays are rebuilt from the current lists on every read and keep list order, so the
        // first SortCondition stays the primary extra sort key. Either list being null makes this
        // throw.
        m_Object.OrderByList = (from ob in m_OrderByList
                                select ob.SortObject).ToArray();

        m_Object.QueryConditions = (from qc in m_QueryConditions
                                    select qc.QueryObject).ToArray();
        return m_Object;
      }
    }
    #endregion Implementation
  }
}
