/*
 * Converts customer contacts to and from the transfer objects used for registration, and
 * normalises a contact before it is sent. A country value may hold an abbreviation and an ISO
 * number joined by ':' or by a legacy '-'. GetCountryDetails splits these apart, and ToContactDto
 * and GetCustomerContact both rely on it. GetCustomerContact also fills in defaults for language,
 * contact method and state code. Most conversions return null or empty values for missing input,
 * and two methods log an exception and return null instead of rethrowing it.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Utilities;
using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Extensions
{
    public static class CustomerContactExtensions
    {
        /// <summary>
        /// Shared logger for the static methods; failures are logged here instead of being
        /// rethrown.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CustomerContactExtensions));
        /// <summary>
        /// Older separator between country abbreviation and ISO number; it is tested only after the
        /// current ':' form.
        /// </summary>
        private const string LegacyCountryAbrevationISONumberSeperator = "-";
        /// <summary>
        /// Current separator. It is tested first, so a value containing both characters is split on
        /// ':'.
        /// </summary>
        private const string CountryAbrevationISONumberSeperator = ":";

        /// <summary>
        /// Returns part of the shipping country string. With code false, it first asks
        /// Iso3166Helper for a numeric code and returns that unless the result is "0". Otherwise it
        /// returns the text after the first separator, e.g. "AB:123" gives "123", or the raw
        /// country when there is no separator. A missing address or country gives an empty string,
        /// and any exception gives null.
        /// </summary>
        public static string GetCountryDetails(this CustomerContact customerContact, bool code)
        {
            try
            {
                if (customerContact.ShippingAddress == null || string.IsNullOrEmpty(customerContact.ShippingAddress.Country))
                {
                    return string.Empty;
                }

                var countryDetails = customerContact.ShippingAddress.Country;
                if (!code)
                {
                    var isoCode = Iso3166Helper.NumericIsoCode(countryDetails);
                    // A result of "0" is treated as no match, so the separator split below is
                    // tried instead.
                    if (!isoCode.Equals("0"))
                    {
                        return isoCode;
                    }
                }

                if (countryDetails.Contains(CountryAbrevationISONumberSeperator))
                {
                    return countryDetails.Split(CountryAbrevationISONumberSeperator)[1];
                }
                else if (countryDetails.Contains(LegacyCountryAbrevationISONumberSeperator))
                {
                    return countryDetails.Split(LegacyCountryAbrevationISONumberSeperator)[1];
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Unexpected exception occurred during get country details: " + ex.Message);
                // Callers get null here, distinct from the empty string returned for a missing
                // country. ToContactDto and GetCustomerContact pass this null on unchanged.
                return null;
            }

            // Reached when no separator is present; the whole country string is returned as
            // stored.
            return customerContact.ShippingAddress.Country;
        }

        /// <summary>
        /// Null input gives null. Country uses the code form of GetCountryDetails, the time zone is
        /// null when there is no shipping address, and the fax number is always empty.
        /// </summary>
        public static ContactDto? ToContactDto(this CustomerContact customerContact)
        {
            if (customerContact == null)
            {
                return null;
            }

            ContactDto contactDto = new ContactDto
            {
                FirstName = customerContact.FirstName,
                LastName = customerContact.LastName,
                Country = customerContact.GetCountryDetails(true),
                TimeZone = customerContact.ShippingAddress?.TimeZone,
                PhoneNumber = customerContact.PrimaryNumber,
                AlternatePhoneNumber = customerContact.AltrenatePhoneNumber,
                FaxNumber = string.Empty,
                EmailAddress = customerContact.Email,
                AlternateEmailAddress = customerContact.AltrenateEmail,
            };

            string preferredContactMethod = !string.IsNullOrEmpty(customerContact.PreferedContactMethod) ? customerContact.PreferedContactMethod : string.Empty;
            // A missing language defaults to lower-case "en-us", while GetCustomerContact uses
            // "en-US".
            string preferredLanguage = !string.IsNullOrEmpty(customerContact.PreferedLanguage) ? customerContact.PreferedLanguage : "en-us";
            string preferredContactTimeFrame = !string.IsNullOrEmpty(customerContact.PreferedContactTimeFrame) ? customerContact.PreferedContactTimeFrame : string.Empty;

            contactDto.PreferredContactMethod = preferredContactMethod;
            contactDto.PreferredLanguage = preferredLanguage;
            contactDto.PreferredContactTimeFrame = preferredContactTimeFrame;

            return contactDto;
        }

        /// <summary>
        /// Expects a non-null contact; ToShippingDetailsDto checks for null before calling. A
        /// missing shipping address gives an empty time zone and a null Address.
        /// </summary>
        public static ShippingContactDto? ToShippingContactDto(this CustomerContact customerContact)
        {
            ShippingContactDto shippingContactDto = new ShippingContactDto
            {
                FirstName = customerContact.FirstName,
                LastName = customerContact.LastName,
                AlternatePhoneNumber = customerContact.AltrenatePhoneNumber,
                EmailAddress = customerContact.Email,
                PhoneNumber = customerContact.PrimaryNumber,
                PreferredContactHours = customerContact.PreferedContactTimeFrame,
                TimeZone = customerContact.ShippingAddress != null ? customerContact.ShippingAddress.TimeZone : string.Empty,
                Address = customerContact.ToAddressDto(),
            };

            return shippingContactDto;
        }

        /// <summary>
        /// Each contact is mapped only when non-null, so a missing secondary leaves
        /// SecondaryContact unset. Any exception is logged and the whole result becomes null rather
        /// than a partly filled object.
        /// </summary>
        public static ShippingDetailsDto? ToShippingDetailsDto(this CustomerContact primaryContact, CustomerContact secondaryContact)
        {
            ShippingDetailsDto shippingDetailsDto = new ShippingDetailsDto();
            try
            {
                if (primaryContact != null)
                {
                    shippingDetailsDto.PrimaryContact = primaryContact.ToShippingContactDto();
                }

                if (secondaryContact != null)
                {
                    shippingDetailsDto.SecondaryContact = secondaryContact.ToShippingContactDto();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while processing shipping details: " + ex.Message);
                shippingDetailsDto = null;
            }

            return shippingDetailsDto;
        }

        /// <summary>
        /// A null DTO still yields a contact that carries its type, plus the id for a primary. Only
        /// primary contacts receive registrationId as Id; secondaries keep the default Id.
        /// </summary>
        public static CustomerContact ToCustomerContact(this ContactDto contactDto, bool isPrimary, string registrationId, AddressDto address = null)
        {
            CustomerContact customerContact = new CustomerContact();
            if (contactDto != null)
            {
                customerContact.FirstName = contactDto.FirstName;
                customerContact.LastName = contactDto.LastName;
                // For a non-null DTO the address is always created here, even when it stays empty.
                // PopulateAddress relies on it being non-null.
                customerContact.ShippingAddress = new Address();
                customerContact.Email = contactDto.EmailAddress;
                customerContact.AltrenateEmail = contactDto.AlternateEmailAddress;
                customerContact.PrimaryNumber = contactDto.PhoneNumber;
                customerContact.AltrenatePhoneNumber = contactDto.AlternatePhoneNumber;
                customerContact.PreferedContactMethod = contactDto.PreferredContactMethod;
                customerContact.PreferedContactTimeFrame = contactDto.PreferredContactTimeFrame;
                customerContact.PreferedLanguage = contactDto.PreferredLanguage;

                if (address != null)
                {
                    PopulateAddress(contactDto, address, customerContact);
                }
            }

            if (isPrimary)
            {
                customerContact.Id = registrationId;
                customerContact.ContactType = EContactType.primary;
            }
            else
            {
                customerContact.ContactType = EContactType.secondary;
            }

            return customerContact;
        }

        /// <summary>
        /// Returns null when the contact or its address is missing. A null country becomes an empty
        /// string, StateCode goes into State and ZipOrPostalCode goes into Zip.
        /// </summary>
        public static AddressDto? ToAddressDto(this CustomerContact customerContact)
        {
            if (customerContact == null || customerContact.ShippingAddress == null)
            {
                return null;
            }

            AddressDto addressDto = new AddressDto
            {
                AddressLine1 = customerContact.ShippingAddress.AddressLine1,
                AddressLine2 = customerContact.ShippingAddress.AddressLine2,
                AddressLine3 = customerContact.ShippingAddress.AddressLine3,
                City = customerContact.ShippingAddress.City,
                State = customerContact.ShippingAddress.StateCode,
                Country = customerContact.ShippingAddress.Country ?? string.Empty,
                Zip = customerContact.ShippingAddress.ZipOrPostalCode,
            };

            return addressDto;
        }

        /// <summary>
        /// To send Customer contact entity to eAPI,This method will format the entity after cleaning up unwanted data and also check for un-supported languages
        /// </summary>
        public static CustomerContact GetCustomerContact(this CustomerContact customerContact, string saLanguage, List<string> supportedLanguages)
        {
            // shippingAddress is the input's own address object, so the Country and StateCode
            // changes below also alter the caller's contact.
            var shippingAddress = customerContact.ShippingAddress;
            if (shippingAddress != null)
            {
                // Country is replaced by its code form, e.g. "AB:123" becomes "123". It becomes
                // null if GetCountryDetails throws internally.
                shippingAddress.Country = customerContact.GetCountryDetails(true);
            }

            var customerContactLanguage = customerContact.PreferedLanguage;
            if (string.IsNullOrEmpty(customerContactLanguage))
            {
                // The language falls back to saLanguage, and then to "en-US" only when saLanguage
                // is null. An empty saLanguage is kept here and is handled by the
                // supported-language check below.
                customerContactLanguage = saLanguage;
                if (customerContactLanguage == null)
                {
                    _logger.Debug("Language Details are null so setting preferred language as en-US.");
                    customerContactLanguage = "en-US";
                }
            }

            // Only the part before the first '-' is matched, e.g. "fr-CA" is checked as "fr". A
            // code not in supportedLanguages resets the language to "en-US".
            var customerContactLanguageCode = customerContactLanguage.Split('-')[0];
            if (!supportedLanguages.Contains(customerContactLanguageCode))
            {
                customerContactLanguage = "en-US";
            }

            if (string.IsNullOrEmpty(customerContact.PreferedContactMethod) && customerContact.ContactType == EContactType.primary)
            {
                // This default is written to the input contact itself, as well as being copied
                // into the result.
                customerContact.PreferedContactMethod = "telephone";
            }

            // A new contact is returned, but it shares the ShippingAddress object with the input.
            // ContactType is not copied over.
            CustomerContact contact = new CustomerContact()
            {
                Id = customerContact.Id,
                SubscribeToEmail = customerContact.SubscribeToEmail,
                FirstName = customerContact.FirstName,
                LastName = customerContact.LastName,
                Email = customerContact.Email,
                AltrenateEmail = customerContact.AltrenateEmail,
                PreferedLanguage = customerContactLanguage,
                PreferedContactMethod = customerContact.PreferedContactMethod,
                PreferedContactTimeFrame = customerContact.PreferedContactTimeFrame,
                PrimaryNumber = customerContact.PrimaryNumber,
                AltrenatePhoneNumber = customerContact.AltrenatePhoneNumber,
                ShippingAddress = shippingAddress,
                CompanyName = customerContact.CompanyName,
            };

            if (contact.ShippingAddress != null && string.IsNullOrEmpty(contact.ShippingAddress.StateCode))
            {
                // An empty state code becomes "NA" on the shared address object.
                contact.ShippingAddress.StateCode = "NA";
            }

            if (customerContact.ContactType == EContactType.primary)
            {
                _logger.Debug("State code is: " + contact.ShippingAddress?.StateCode);
            }

            return contact;
        }

        /// <summary>
        /// Copies the address fields into the contact's existing ShippingAddress, mapping State to
        /// StateCode and Zip to ZipOrPostalCode. The time zone comes from the contact DTO, not from
        /// the address. ShippingAddress must already be non-null.
        /// </summary>
        private static void PopulateAddress(ContactDto contactDto, AddressDto address, CustomerContact contact)
        {
            contact.ShippingAddress.AddressLine1 = address.AddressLine1;
            contact.ShippingAddress.AddressLine2 = address.AddressLine2;
            contact.ShippingAddress.AddressLine3 = address.AddressLine3;
            contact.ShippingAddress.Country = address.Country;
            contact.ShippingAddress.StateCode = address.State;
            contact.ShippingAddress.City = address.City;
            contact.ShippingAddress.ZipOrPostalCode = address.Zip;
            contact.ShippingAddress.TimeZone = contactDto?.TimeZone;
        }
    }
}
