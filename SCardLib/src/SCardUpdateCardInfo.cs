/*
 * Describes a card update sent as a PUT with a form body to the cards path, with the reply read
 * back as a plain SCardBaseInfoResponse. The body carries personal and passport data, snils,
 * account number, status and mifare_uid. The fields are public and a parameterless constructor
 * exists, so callers may fill only the fields they want changed.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.Serialization.Json;

namespace SCardLib
{
    public class SCardUpdateCardInfo: SCardBaseInfo, ICardInfo
    {
        private static string methodApi = "/api/v1/cards.json";

        public string firstName;
        public string lastName;
        public string middleName;
        public DateTime birthDate;
        public string sex;
        public string passportSeries;
        public string passportNumber;
        public DateTime passportDate;
        public string snils;
        public string accountNumber;
        /// <summary>
        /// NONE leaves the status parameter out of the body.
        /// </summary>
        public SCARD_STATUS status;
        public string mifareUid;

        public SCardUpdateCardInfo()
        {
        }
        public SCardUpdateCardInfo(
            string lastName,
            string firstName,
            string middleName, 
            DateTime birthDate, 
            string sex,
            string passportSeries,
            string passportNumber,
            DateTime passportDate,
            string snils,
            string accountNumber,
            SCARD_STATUS status,
            string mifareUid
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
            this.snils = snils;
            this.accountNumber = accountNumber;
            this.status = status;
            this.mifareUid = mifareUid;
        }

        public string getInfo()
        {
            return methodApi;
        }
        /// <summary>
        /// Fields that get escaped are null-checked first and pass null to Append when unset; sex,
        /// snils, accountNumber and mifareUid are passed as they are. Dates with year 1, the
        /// DateTime default, are omitted. SCardRequest appends access_token to this body when a
        /// token is stored.
        /// </summary>
        public string postInfo()
        {

            StringBuilder sb = new StringBuilder();

            Append(sb, "lastname", lastName == null ? null : Uri.EscapeDataString(lastName));
            Append(sb, "firstname", firstName == null ? null : Uri.EscapeDataString(firstName));
            if (middleName != null)
            {
                Append(sb, "middlename", Uri.EscapeDataString(middleName));
            }
            if (birthDate.Year > 1)
            {
                Append(sb, "birthdate", birthDate);
            }
            Append(sb, "sex", sex);
            Append(sb, "passport_series", passportSeries == null ? null : Uri.EscapeDataString(passportSeries));
            Append(sb, "passport_number", passportNumber == null ? null : Uri.EscapeDataString(passportNumber));
            if (passportDate.Year > 1)
            {
                Append(sb, "passport_date", passportDate);
            }
            Append(sb, "snils", snils);
            Append(sb, "account_number", accountNumber);
            // Compared as ints, so any non-zero value, including one outside the enum, is sent
            // after conversion by GetSCardStatusById.
            if ((int)SCARD_STATUS.NONE != (int)status)
            {
                Append(sb, "status", SCardBaseInfoResponse.GetSCardStatusById(status));
            }
            Append(sb, "mifare_uid", mifareUid);


            return sb.ToString();
        }
        /// <summary>
        /// PUT is not GET, so SCardRequest puts the token in the body rather than the query.
        /// </summary>
        public string getMethod()
        {
            return "PUT";
        }

        public DataContractJsonSerializer createJsonResponse()
        {
            return new DataContractJsonSerializer(typeof(SCardBaseInfoResponse));
        }
    }
}
