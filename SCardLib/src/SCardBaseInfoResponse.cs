/*
 * Defines the JSON contract for the citizen-info reply, where each of five checks (snils,
 * valid_passport, oms_policy, client_id, enjoy_privileges) deserializes into a status, value and
 * time field. When the server answers with an error, createFromErrorResponse rebuilds the same
 * shape from the error's detail list. It matches each detail to a field by its Data.Param name, so
 * callers can read one type for both outcomes.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SCardLib
{
    [DataContract()]
    public class SCardCitizenInfoResponse : SCardBaseInfoResponse
    {
        [DataMember(Name="snils")]
        public SCardCitizenInfoField Snils {get; set;}
        [DataMember(Name = "valid_passport")]
        public SCardCitizenInfoField ValidPassport {get; set;}
        [DataMember(Name = "oms_policy")]
        public SCardCitizenInfoField OmsPolicy {get; set;}
        [DataMember(Name = "client_id")]
        public SCardCitizenInfoField ClientId {get; set;}
        [DataMember(Name = "enjoy_privileges")]
        public SCardCitizenInfoField EnjoyPrivileges { get; set; }
		
        /// <summary>
        /// A null error, a null Error or Details, or an empty Details array yields a response whose
        /// fields are all null; any field with no matching detail also stays null. For a match, the
        /// detail's Code becomes the field's Status, and its Data.Time and Data.Value are copied.
        /// </summary>
        public static SCardCitizenInfoResponse createFromErrorResponse(SCardBaseInfoResponse error)
        {
            SCardCitizenInfoResponse resp = new SCardCitizenInfoResponse();
            if (error != null && error.Error != null && error.Error.Details != null && error.Error.Details.Length > 0)
            {
                SCardErrorDetailResponse[] details = error.Error.Details;
                // FirstOrDefault takes the first detail whose Param matches, so later duplicates
                // are ignored. Every detail scanned must have non-null Data, because the predicate
                // dereferences it.
                SCardErrorDetailResponse errorDetail = details.FirstOrDefault(i => i.Data.Param == "snils");
                if (errorDetail != null)
                {
                    resp.Snils = new SCardCitizenInfoField();
                    resp.Snils.Status = errorDetail.Code;
                    resp.Snils.Time = errorDetail.Data.Time;
                    resp.Snils.Value = errorDetail.Data.Value;
                }
                errorDetail = details.FirstOrDefault(i => i.Data.Param == "valid_passport");
                if (errorDetail != null)
                {
                    resp.ValidPassport = new SCardCitizenInfoField();
                    resp.ValidPassport.Status = errorDetail.Code;
                    resp.ValidPassport.Time = errorDetail.Data.Time;
                    resp.ValidPassport.Value = errorDetail.Data.Value;
                }
                errorDetail = details.FirstOrDefault(i => i.Data.Param == "oms_policy");
                if (errorDetail != null)
                {
                    resp.OmsPolicy = new SCardCitizenInfoField();
                    resp.OmsPolicy.Status = errorDetail.Code;
                    resp.OmsPolicy.Time = errorDetail.Data.Time;
                    resp.OmsPolicy.Value = errorDetail.Data.Value;
                }
                errorDetail = details.FirstOrDefault(i => i.Data.Param == "client_id");
                if (errorDetail != null)
                {
                    resp.ClientId = new SCardCitizenInfoField();
                    resp.ClientId.Status = errorDetail.Code;
                    resp.ClientId.Time = errorDetail.Data.Time;
                    resp.ClientId.Value = errorDetail.Data.Value;
                }
                errorDetail = details.FirstOrDefault(i => i.Data.Param == "enjoy_privileges");
                if (errorDetail != null)
                {
                    resp.EnjoyPrivileges = new SCardCitizenInfoField();
                    resp.EnjoyPrivileges.Status = errorDetail.Code;
                    resp.EnjoyPrivileges.Time = errorDetail.Data.Time;
                    resp.EnjoyPrivileges.Value = errorDetail.Data.Value;
                }
            }
            return resp;
        }
    }

    [DataContract()]
    public class SCardCitizenInfoField
    {
        [DataMember(Name="status")]
        public String Status { get; set; }
        [DataMember(Name = "value")]
        public String Value { get; set; }
        [DataMember(Name = "time")]
        public String Time { get; set; }
        /// <summary>
        /// Serialized as "code", separately from Status; createFromErrorResponse never fills it.
        /// </summary>
        [DataMember(Name = "code")]
        public String code { get; set; }
    }
}
