/*
 * Checks the extension methods that convert between culture, contact, address, asset and passcode
 * types, including their null and fallback cases. Each test builds its input directly, without a
 * TestHost, and the class is not in the host collection.
 */
using System.Globalization;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.Registration.Extensions;

namespace Registration.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void ToLcid_PadsTheHexLocaleIdToFourDigits()
        {
            // The locale id is written as lowercase hex with a 0x prefix, padded to four digits.
            // en-US's 1033 becomes 0x0409, the invariant culture's 127 becomes 0x007f, and a null
            // culture gives an empty string.
            Assert.Equal("0x0409", new CultureInfo("en-US").ToLcid());
            Assert.Equal("0x007f", CultureInfo.InvariantCulture.ToLcid());
            Assert.Equal(string.Empty, ((CultureInfo)null!).ToLcid());
        }

        [Theory]
        [InlineData(null, false, "")]
        [InlineData("US", false, "840")]
        [InlineData("US", true, "US")]
        [InlineData("United States:840", true, "840")]
        [InlineData("United States-840", true, "840")]
        [InlineData("Atlantis:999", false, "999")]
        public void GetCountryDetails_ReadsTheCountryFormats(string? country, bool code, string expected)
        {
            // With code true, a bare code is returned as stored, and a "name:number" or
            // "name-number" form gives its number. With code false, US becomes 840 and an unknown
            // name keeps its number. A missing address gives an empty string.
            var contact = new CustomerContact { ShippingAddress = country == null ? null : new Address { Country = country } };

            Assert.Equal(expected, contact.GetCountryDetails(code));
        }

        [Theory]
        [InlineData(null, null, "en-US")]
        [InlineData(null, "fr-FR", "fr-FR")]
        [InlineData("xx-YY", "fr-FR", "en-US")]
        public void GetCustomerContact_FallsBackToASupportedLanguage(string? preferred, string? saLanguage, string expected)
        {
            // A missing preferred language takes the second argument when that is supported, else
            // en-US. An unsupported preferred language falls back to en-US even when the second
            // argument is supported.
            var contact = new CustomerContact { PreferedLanguage = preferred, ContactType = EContactType.primary };

            Assert.Equal(expected, contact.GetCustomerContact(saLanguage!, ["en", "fr"]).PreferedLanguage);
        }

        [Fact]
        public void GetCustomerContact_SetsStateCodeCountryAndContactMethod()
        {
            // With no state given, StateCode becomes NA, the country is cut down to its number,
            // and telephone becomes the contact method.
            var contact = new CustomerContact { ContactType = EContactType.primary, ShippingAddress = new Address { Country = "United States:840" } };

            var result = contact.GetCustomerContact("en-US", ["en"]);

            Assert.Equal("NA", result.ShippingAddress!.StateCode);
            Assert.Equal("840", result.ShippingAddress.Country);
            Assert.Equal("telephone", result.PreferedContactMethod);
        }

        [Fact]
        public void ContactMappings_CarryTheFieldsBothWays()
        {
            var contact = new CustomerContact
            {
                FirstName = "Ada", Email = "ada@example.com", PrimaryNumber = "555", PreferedContactTimeFrame = "9-5",
                ShippingAddress = new Address { Country = "GB", City = "London", StateCode = "LDN", ZipOrPostalCode = "N1", TimeZone = "GMT" }
            };

            // A contact with no preferred language gets en-us in the DTO.
            var dto = contact.ToContactDto()!;
            Assert.Equal(("Ada", "ada@example.com", "555", "GB", "GMT", "en-us"), (dto.FirstName, dto.EmailAddress, dto.PhoneNumber, dto.Country, dto.TimeZone, dto.PreferredLanguage));
            Assert.Null(((CustomerContact)null!).ToContactDto());

            // A null secondary contact leaves SecondaryContact null, and a contact with no
            // shipping address gives no address DTO.
            var shipping = contact.ToShippingDetailsDto(null!)!;
            Assert.Equal(("London", "LDN", "N1", "9-5"), (shipping.PrimaryContact!.Address!.City, shipping.PrimaryContact.Address.State, shipping.PrimaryContact.Address.Zip, shipping.PrimaryContact.PreferredContactHours));
            Assert.Null(shipping.SecondaryContact);
            Assert.Null(new CustomerContact().ToAddressDto());

            // The primary flag sets both the contact type and the Id. The secondary contact gets
            // no Id even though REG-1 is passed, and it gets an empty ShippingAddress rather than
            // null. TimeZone comes from the DTO, not from the address.
            var primary = dto.ToCustomerContact(true, "REG-1", shipping.PrimaryContact.Address);
            Assert.Equal(("REG-1", EContactType.primary, "London", "GMT"), (primary.Id, primary.ContactType, primary.ShippingAddress!.City, primary.ShippingAddress.TimeZone));

            var secondary = dto.ToCustomerContact(false, "REG-1");
            Assert.Equal((null, EContactType.secondary, null), (secondary.Id, secondary.ContactType, secondary.ShippingAddress!.City));
        }

        [Fact]
        public void ToAssetDetails_MapsEachAsset()
        {
            // ShippedDate is parsed with or without a time part, and a missing RetailInfo stays
            // null.
            var assets = new List<AssetResponse>
            {
                new() { ServiceTag = "A", ProductLOB = "XPS", ShippedDate = "2024-03-01T00:00:00", RetailInfo = new RetailInfo { RetailTag = true } },
                new() { ServiceTag = "B", ShippedDate = "2023-01-02" }
            }.ToAssetDetails();

            Assert.Equal(2, assets.Count);
            Assert.Equal(("XPS", new DateTime(2024, 3, 1), true), (assets[0].ProductLOB, assets[0].ShippedDate, assets[0].RetailInfo!.RetailTag));
            Assert.Null(assets[1].RetailInfo);
        }

        [Fact]
        public void ToTorritixConnectDetails_ReadsEmptyStatusesAsAvailable()
        {
            // Empty statuses read as available, while SatcStatus NA and an open case id turn both
            // flags false. A null response gives details with no passcode rather than null.
            var open = new TorritixConnectResponse { Passcode = "123456", Type = "SATC" }.ToTorritixConnectDetails();
            Assert.Equal(("123456", true, true, "SATC"), (open.Passcode, open.SATCStatus, open.OpenCaseStatus, open.Type));

            var closed = new TorritixConnectResponse { SatcStatus = "NA", OpenSR = "SR1" }.ToTorritixConnectDetails();
            Assert.False(closed.SATCStatus);
            Assert.False(closed.OpenCaseStatus);

            Assert.Null(((TorritixConnectResponse)null!).ToTorritixConnectDetails().Passcode);
        }
    }
}
