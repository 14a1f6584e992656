/*
 * Unit tests for the licence library: the reader's refusals, version matching on Application,
 * filtering on ApplicationLicense, and the typed views over attribute dictionaries and limit
 * flags. Because the reader accepts no payload, the App and License helpers build licence objects
 * straight from attribute dictionaries and a fixed restriction list. Each test then works on those
 * objects alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obnevio.VelvaLia;
using Xunit;

namespace Obnevio.VelvaLia.Tests
{
	public class VelvaLiaTests
	{
		// Licence objects are built behind the reader, which refuses every payload.
		static Application App(string name, string version, int? productId = null)
		{
			// Name and Version are always set. ProductID is added only when given, so objects
			// built without it show how the library treats an absent product.
			var attrs = new Dictionary<string, string> { { WellKnownApplicationAttributes.Name, name }, { WellKnownApplicationAttributes.Version, version } };
			if (productId.HasValue)
				attrs[WellKnownApplicationAttributes.ProductID] = productId.Value.ToString();
			return new Application(Guid.NewGuid(), attrs);
		}

		static ApplicationLicense License(params Application[] apps)
		{
			// Every licence carries the single restriction "Sales", which
			// HasRestriction_MatchesListedRestrictionOnly relies on.
			return new ApplicationLicense(Guid.NewGuid(), apps.ToList(), new List<string> { "Sales" });
		}

		[Fact]
		public void Reader_RefusesEmptyLicense()
		{
			// Empty input and a well-formed document are expected to raise different exception
			// types, so the two cases must stay distinguishable.
			Assert.Throws<InvalidLicenseException>(() => VelvaLiaReader.ReadApplicationLicense(new byte[0]));
		}

		[Fact]
		public void Reader_RefusesWellFormedLicense()
		{
			byte[] licence = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><License><Application Name=\"App\" Version=\"10.0\" ProductID=\"1\"/><Signature>AAAA</Signature></License>");
			// Even a structurally complete licence with a Signature element is refused, here with
			// LicenseReaderException.
			Assert.Throws<LicenseReaderException>(() => VelvaLiaReader.ReadApplicationLicense(licence));
		}

		[Fact]
		public void ExactMatch_NeedsSameMajorAndMinor()
		{
			Application app = App("App", "10.2.0.15");
			Assert.True(app.IsMatchingVersion(10, 2, VersionCheckType.ExactMatch));
			Assert.False(app.IsMatchingVersion(10, 1, VersionCheckType.ExactMatch));
		}

		[Fact]
		public void AllowFutureMajor_AcceptsSameOrLaterVersionOnly()
		{
			// AllowFutureMajor compares major, then minor. 11 passes against 10.5 whatever its
			// minor, 10.5 passes as equal, and 10.4 fails because its minor is lower within the
			// same major.
			Assert.True(App("App", "11").IsMatchingVersion(10, 5, VersionCheckType.AllowFutureMajor));
			Assert.True(App("App", "10.5").IsMatchingVersion(10, 5, VersionCheckType.AllowFutureMajor));
			Assert.False(App("App", "10.4").IsMatchingVersion(10, 5, VersionCheckType.AllowFutureMajor));
		}

		[Fact]
		public void MissingOrUnreadableVersion_NeverMatches()
		{
			// Even against the lowest bound 0.0 and the loosest check, an empty or non-numeric
			// version gives false rather than throwing.
			Assert.False(App("App", "").IsMatchingVersion(0, 0, VersionCheckType.AllowFutureMajor));
			Assert.False(App("App", "v10").IsMatchingVersion(0, 0, VersionCheckType.AllowFutureMajor));
		}

		[Fact]
		public void GetApplicationsWithName_FiltersOnNameAndVersion()
		{
			Application a10 = App("App", "10.0"), a11 = App("App", "11.0"), other = App("Other", "10.0");
			ApplicationLicense licence = License(a10, a11, other);
			// With a Version, only entries of that name at exactly 10.0 come back. Without it,
			// every entry of the name is returned in licence order, and "Other" never is.
			Assert.Equal(new[] { a10 }, licence.GetApplicationsWithName("App", new Version(10, 0)));
			Assert.Equal(new[] { a10, a11 }, licence.GetApplicationsWithName("App"));
		}

		[Fact]
		public void GetApplicationsWithProductID_SkipsEntriesWithoutThatProduct()
		{
			Application p7 = App("A", "10.0", 7), p8 = App("B", "10.0", 8), custom = App("C", "10.0");
			ApplicationLicense licence = License(p7, p8, custom);
			Assert.Equal(new[] { p7 }, licence.GetApplicationsWithProductID(7));
			// An application with no ProductID attribute reports -1.
			Assert.Equal(-1, custom.ProductID);
			// The extra arguments 10 and 1 narrow the match so that the product-7 entry at 10.0 no
			// longer qualifies.
			Assert.Empty(licence.GetApplicationsWithProductID(7, 10, 1));
		}

		[Fact]
		public void HasRestriction_MatchesListedRestrictionOnly()
		{
			ApplicationLicense licence = License();
			Assert.True(licence.HasRestriction("Sales"));
			// Restriction names are compared case-sensitively.
			Assert.False(licence.HasRestriction("sales"));
		}

		[Fact]
		public void AttributeProperties_ReadWellKnownKeys()
		{
			var app = new Application(Guid.Empty, new Dictionary<string, string> { { WellKnownApplicationAttributes.FullConcurrentUsers, "25" }, { WellKnownApplicationAttributes.PageLimit, "many" } });
			// The FullConcurrentUsers key feeds ReadWriteUsers as an integer.
			Assert.Equal(25, app.ReadWriteUsers);
			// An unparseable PageLimit yields null rather than an exception, and an absent Company
			// yields an empty string.
			Assert.Null(app.PageLimit);
			Assert.Equal("", app.Company);
		}

		[Fact]
		public void ApplicationLimit_DecodesFlagBits()
		{
			// Setting bits 8, 11 and 13 makes exactly the three properties asserted true; the
			// other three flags read false because their bits are clear.
			var limit = new ApplicationLimit((1 << 8) | (1 << 11) | (1 << 13));
			Assert.True(limit.AllowMultiplePublicPortalBlocks);
			Assert.True(limit.AllowSubmitterUsers);
			Assert.True(limit.AllowKeyedConcurrentLicenses);
			Assert.False(limit.QueriesObnevioDirectory);
			Assert.False(limit.AllowLicx);
			Assert.False(limit.RequiresConn);
		}
	}
}
