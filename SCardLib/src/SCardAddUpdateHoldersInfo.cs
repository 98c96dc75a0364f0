/*
 * Carries the fields for creating or updating a card holder and turns them into an HTTP request
 * description. The twelve-argument constructor stores the values, getInfo gives the endpoint path,
 * getMethod the verb and postInfo the form body. createJsonResponse supplies the serializer for
 * the reply. CitizenRequest builds one of these per call and passes it to
 * SCardRequest.getInfoResponse.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SCardLib
{
    /// <summary>
    /// Request that creates or updates a card holder by POST of form-encoded fields.
    /// </summary>
    public class SCardAddUpdateHoldersInfo : SCardBaseInfo, ICardInfo
    {
        
        /// <summary>
        /// Relative path shared by every instance; the base URL is held by the request object.
        /// </summary>
        private static string methodApi = "/api/v1/card-holders.json";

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
        public SCARD_STATUS status;
        public string mifareUid;

        public SCardAddUpdateHoldersInfo()
        {

        }

        /// <summary>
        /// Takes lastName before firstName, and CitizenRequest passes them in this order. Values
        /// are stored unchecked, so bad input surfaces only in postInfo.
        /// </summary>
        public SCardAddUpdateHoldersInfo(string lastName, string firstName, string middleName, DateTime birthDate,
            string sex, string passportSeries, string passportNumber, DateTime passportDate,
            string snils, string accountNumber, SCARD_STATUS status, string mifareUid)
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



        public String getInfo()
        {
            return methodApi;
        }

        public String postInfo()
        {
            StringBuilder sb = new StringBuilder();

            // Names and passport data are escaped here; other values go to Append unescaped.
            Append(sb, "lastname", Uri.EscapeDataString(lastName));
            Append(sb, "firstname", Uri.EscapeDataString(firstName));
            if (middleName != null)
                Append(sb, "middlename", Uri.EscapeDataString(middleName)); 
            // Year 1 means default(DateTime), so unset dates are left out.
            if (birthDate.Year > 1)
                Append(sb, "birthdate", birthDate);
            Append(sb, "sex", sex);
            // Uri.EscapeDataString throws ArgumentNullException on null, so lastName, firstName,
            // passportSeries and passportNumber must be set before postInfo; only middleName is
            // guarded.
            Append(sb, "passport_series", Uri.EscapeDataString(passportSeries));
            Append(sb, "passport_number", Uri.EscapeDataString(passportNumber));
            if (passportDate.Year > 1)
                Append(sb, "passport_date", passportDate);
            // sex, snils, accountNumber and mifareUid reach Append even when null; what is written
            // for null depends on Append.
            Append(sb, "snils", snils);
            Append(sb, "account_number", accountNumber);
            // NONE is never sent, so the server keeps the status it has.
            if(status!= SCARD_STATUS.NONE)
                Append(sb, "status", SCardBaseInfoResponse.GetSCardStatusById(status));
            Append(sb, "mifare_uid", mifareUid);

            return sb.ToString();
        }

        public string getMethod()
        {
            return "POST";
        }

        public DataContractJsonSerializer createJsonResponse()
        {
            // The reply is read as the base response type, and CitizenRequest discards it.
            return new DataContractJsonSerializer(typeof(SCardBaseInfoResponse));
        }
    }
}
