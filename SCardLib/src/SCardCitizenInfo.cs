/*
 * Describes a citizen lookup sent as a GET. The person's name, birth date, sex and passport data
 * become a query string on the citizen-info path, and the reply is read as
 * SCardCitizenInfoResponse. Because postInfo is empty, SCardRequest sends no body and puts the
 * access token in the query instead.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.Serialization.Json;

namespace SCardLib
{
    public class SCardCitizenInfo: SCardBaseInfo, ICardInfo
    {
        private static string methodApi="/api/v1/get_citizen_info.json";

        private string firstName;
        private string lastName;
        private string middleName;
        private DateTime birthDate;
        private string sex;
        private string passportSeries;
        private string passportNumber;
        private DateTime passportDate;


        public SCardCitizenInfo(
            string lastName,
            string firstName,
            string middleName, 
            DateTime birthDate, 
            string sex,
            string passportSeries,
            string passportNumber,
            DateTime passportDate
            )
        {
            this.lastName = lastName;
            this.firstName = firstName;
            this.middleName = middleName;
            this.birthDate = birthDate;
            this.sex = sex;
            this.passportSeries = passportSeries;
            this.passportNumber = passportNumber;
            this.passportDate = passportDate;
        }

        /// <summary>
        /// lastName, firstName, passportSeries and passportNumber go through Uri.EscapeDataString
        /// without a null check, so they must be non-null. Only middleName is optional, and sex is
        /// appended unescaped.
        /// </summary>
        public string getInfo()
        {

            StringBuilder sb = new StringBuilder();

            Append(sb, "lastname", Uri.EscapeDataString(lastName));
            Append(sb, "firstname", Uri.EscapeDataString(firstName));
            if (middleName != null)
            {
                Append(sb, "middlename", Uri.EscapeDataString(middleName));
            }
            // An unset DateTime has year 1 (DateTime.MinValue), so a default birth date is left
            // out of the query; the same test guards passportDate.
            if (birthDate.Year > 1)
            {
                Append(sb, "birthdate", birthDate);
            }
            Append(sb, "sex", sex);
            Append(sb, "passport_series", Uri.EscapeDataString(passportSeries));
            Append(sb, "passport_number", Uri.EscapeDataString(passportNumber));
            if (passportDate.Year > 1)
            {
                Append(sb, "passport_date", passportDate);
            }

            return methodApi + "?"+sb.ToString();
        }
        public string postInfo()
        {
            return "";
        }
        public string getMethod()
        {
            return "GET";
        }

        public DataContractJsonSerializer createJsonResponse()
        {
            return new DataContractJsonSerializer(typeof(SCardCitizenInfoResponse));
        }
    }
}
