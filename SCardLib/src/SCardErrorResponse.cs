/*
 * Data contracts for JSON error bodies read by a DataContract serializer, mapping lowercase JSON
 * names to properties. SCardErrorResponse holds a flat error code and description.
 * SCardErrorBaseResponse holds a type, a message and an array of details; each detail gives a
 * code, a message and a data object with param, time and value, all kept as strings.
 */
using System;
using System.Runtime.Serialization;

namespace SCardLib
{
    [DataContract]
    public class SCardErrorResponse
    {
        [DataMember(Name = "error")]
        public String Error { get; set; }
        [DataMember(Name = "error_description")]
        public String ErrorDescription { get; set; }
    }

    [DataContract]
    public class SCardErrorBaseResponse
    {
        [DataMember(Name = "type")]
        public String Type { get; set; }
        [DataMember(Name = "message")]
        public String Message { get; set; }
        [DataMember(Name = "details")]
        public SCardErrorDetailResponse[] Details { get; set; }
    }

    [DataContract]
    public class SCardErrorDetailResponse
    {
        [DataMember(Name = "code")]
        public String Code { get; set; }
        [DataMember(Name = "message")]
        public String Message { get; set; }
        [DataMember(Name = "data")]
        public SCardErrorDataResponse Data { get; set; }
    }

    [DataContract]
    public class SCardErrorDataResponse
    {
        [DataMember(Name = "param")]
        public String Param { get; set; }
        [DataMember(Name = "time")]
        public String Time { get; set; }
        [DataMember(Name = "value")]
        public String Value { get; set; }
    }
}
