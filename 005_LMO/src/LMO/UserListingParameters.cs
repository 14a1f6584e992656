using System;
using System.Linq;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
  /// <summary>
  /// This class holds parameters used to select the users to return from a
  /// call to ListUsers.  Only those properties of the object that are set
  /// are considered while performing the selection.
  /// </summary>
  /// <remarks>
  /// The parameters are considered to be ANDed with each other, such that
  /// only Users that meet every present condition are returned from the call.
  /// <br/>
  /// If any parameter in <see cref="UserListingParameters"/> is <b>null</b>, then information located in the object is not considered  
  /// while selecting Users to return.  For instance, the default constructor of 
  /// this class will result in a call to ListUsers to return all
  /// users in the table.
  /// </remarks>
  public class UserListingParameters
  {
    /// <summary>
    /// Created once with this object and never replaced, so Object always returns the same instance
    /// holding every value set so far.
    /// </summary>
    private readonly LicenseManagerService.UserListingParameters m_Object = new LicenseManagerService.UserListingParameters();

    internal LicenseManagerService.UserListingParameters Object
    {
      get { return m_Object; }
    }

    /// <summary>
    /// Max number of matching returned with every page (call to ListUsers)
    /// </summary>
    public int PageSize
    {
      get { return m_Object.PageSize; }
      set { m_Object.PageSize = value; }
    }

    /// <summary>
    /// 1-based index of the page to return
    /// </summary>
    public int PageNumber
    {
      get { return m_Object.PageNumber; }
      set { m_Object.PageNumber = value; }
    }

    /// <summary>
    /// Unique identifier of the User to return
    /// </summary>
    public int? ID
    {
      // Null leaves the ID out of the selection, as the class remarks describe; this applies to
      // every nullable filter here.
      get { return m_Object.ID; }
      set { m_Object.ID = value; }
    }

    /// <summary>
    /// Unique identifier of the parent container of the user to return (when listing users)
    /// </summary>
    public int? ContainerID
    {
      get { return m_Object.ContainerID; }
      set { m_Object.ContainerID = value; }
    }

    /// <summary>
    /// Unique identifier of the Namespace for the users to return
    /// </summary>
    public int? NamespaceID
    {
      get { return m_Object.NamespaceID; }
      set { m_Object.NamespaceID = value; }
    }

    /// <summary>
    /// Match the SID of the names being resolved
    /// </summary>
    public String SID
    {
      get { return m_Object.SID; }
      set { m_Object.SID = value; }
    }

    /// <summary>
    /// Match the UserName of the users being resolved
    /// </summary>
    public String Name
    {
      get { return m_Object.Name; }
      set { m_Object.Name = value; }
    }

    /// <summary>
    /// Match the display name of the names being resolved
    /// </summary>
    public String DisplayName
    {
      get { return m_Object.DisplayName; }
      set { m_Object.DisplayName = value; }
    }

    /// <summary>
    /// Match the email of the users being resolved
    /// </summary>
    public String Email
    {
      get { return m_Object.Email; }
      set { m_Object.Email = value; }
    }

    /// <summary>
    /// Match the first name of the users being resolved
    /// </summary>
    public String FirstName
    {
      get { return m_Object.FirstName; }
      set { m_Object.FirstName = value; }
    }

    /// <summary>
    /// Match the last name of the users being resolved
    /// </summary>
    public String LastName
    {
      get { return m_Object.LastName; }
      set { m_Object.LastName = value; }
    }

    /// <summary>
    /// Selects only those users that belong to any of the listed licenses.  Each element of the array
    /// is a license identifier.
    /// </summary>
    public Guid[] Licenses
    {
      get { return m_Object.Licenses; }
      // The array is stored by reference, so later edits to its elements change the selection.
      set { m_Object.Licenses = value; }
    }

    /// <summary>
    /// Match the user object to a pattern.  Passing an improperly formatted
    /// pattern will result in an exception.
    /// </summary>
    public String User
    {
      // The pattern is not validated when set; a bad pattern only fails when the listing call
      // runs.
      get { return m_Object.User; }
      set { m_Object.User = value; }
    }

    /// <summary>
    /// Match the namespaces to a pattern.  Passing an improperly formatted
    /// pattern will result in an exception.  This cannot be used with the
    /// <see cref="NamespaceID"/> parameter.
    /// </summary>
    public String Namespace
    {
      // Setting this does not clear NamespaceID; keeping only one of the two set is left to the
      // caller.
      get { return m_Object.Namespace; }
      set { m_Object.Namespace = value; }
    }

    /// <summary>
    /// Identifier of the provider for the users
    /// </summary>
    public int? ProviderID
    {
      get { return m_Object.ProviderID; }
      set { m_Object.ProviderID = value; }
    }

    /// <summary>
    /// Only users with these positive flags are returned
    /// </summary>
    public int PositiveFlag
    {
      // PositiveFlag and NegativeFlag are plain ints and cannot be null, so the null-means-ignored
      // rule does not apply to them.
      get { return m_Object.PosFlag; }
      set { m_Object.PosFlag = value; }
    }

    /// <summary>
    /// Only users without any of these flags are returned
    /// </summary>
    public int NegativeFlag
    {
      get { return m_Object.NegFlag; }
      set { m_Object.NegFlag = value; }
    }

    /// <summary>
    /// No Matter Values.  If a field doesn't matter when searching for a user
    /// or group, pass the bitwise mask of the field here.  If no bits are set,
    /// all fields are considered to matter
    /// </summary>
    public int Quirks
    {
      // Bitmask of fields to ignore; zero means every field is matched.
      get { return m_Object.Quirks; }
      set { m_Object.Quirks = value; }
    }

    /// <summary>
    /// Matching method to find the trustees with.  This is an ordinal,
    /// 0 matches a exact name, 1 matches all names case insensitively,
    /// 2 matches all names with the same case, 3 matches all names that
    /// start with Name, 4 matches all names that start with Name without
    /// regard for case, 5 matches all names that start with Name and are the same
    /// case, 6 matches all names that contain Name, 7 matches all names that
    /// contain Name case insensitively, 8 matches all names that contain
    /// Name with the same case.
    /// </summary>
    public int NameMatchType
    {
      // The value is stored with no range check against the documented 0 to 8. For example, Name
      // "smi" with 4 asks for names starting with "smi" regardless of case.
      get { return m_Object.NameMatchType; }
      set { m_Object.NameMatchType = value; }
    }
  }
}
