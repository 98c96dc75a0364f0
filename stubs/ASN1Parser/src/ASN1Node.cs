// Stand-in for the outside ASN.1 library (namespace ASN1Parser) that 020 XMLActions uses to read
// an RSA PrivateKeyInfo. It holds only the members XMLActions calls; the DER decoding is done by
// the System.Formats.Asn1 package. Constructed values and OCTET STRINGs whose contents are DER
// elements get those elements as ChildNodes.
namespace ASN1Parser
{
    using System;
    using System.Collections.Generic;
    using System.Formats.Asn1;

    public class ASN1Node
    {
        public const byte S_INTEGER = 0x02;
        public const byte S_OCTET_STRING = 0x04;
        public const byte S_OBJECT_IDENTIFIER = 0x06;
        public const byte S_SEQUENCE = 0x30;

        /// <summary>The identifier octet: class, constructed bit and tag number.</summary>
        public byte Tag;
        /// <summary>The contents octets.</summary>
        public byte[] Data;
        public List<ASN1Node> ChildNodes = new List<ASN1Node>();

        /// <summary>Decodes the first DER element of data; bytes after it are ignored.</summary>
        public static ASN1Node DecodeASN1Data(byte[] data)
        {
            AsnReader reader = new AsnReader(data, AsnEncodingRules.BER);
            return Decode(reader.ReadEncodedValue().ToArray());
        }

        private static ASN1Node Decode(byte[] encoded)
        {
            ASN1Node node = new ASN1Node();
            int headerLength;
            int contentLength;
            Asn1Tag tag = Asn1Tag.Decode(encoded, out headerLength);
            AsnDecoder.ReadEncodedValue(encoded, AsnEncodingRules.BER, out headerLength, out contentLength, out _);
            node.Tag = (byte)(((int)tag.TagClass) | (tag.IsConstructed ? 0x20 : 0) | Math.Min(tag.TagValue, 0x1F));
            node.Data = new byte[contentLength];
            Array.Copy(encoded, headerLength, node.Data, 0, contentLength);
            if (tag.IsConstructed)
                node.ChildNodes = DecodeAll(node.Data);
            else if (node.Tag == S_OCTET_STRING)
            {
                try
                {
                    node.ChildNodes = DecodeAll(node.Data);
                }
                catch (AsnContentException)
                {
                    node.ChildNodes = new List<ASN1Node>();
                }
            }
            return node;
        }

        private static List<ASN1Node> DecodeAll(byte[] contents)
        {
            List<ASN1Node> list = new List<ASN1Node>();
            AsnReader reader = new AsnReader(contents, AsnEncodingRules.BER);
            while (reader.HasData)
                list.Add(Decode(reader.ReadEncodedValue().ToArray()));
            return list;
        }

        /// <summary>
        /// The value as text: with bDotted an OBJECT IDENTIFIER in dotted form, else the contents
        /// as hex.
        /// </summary>
        public string DecodeData(bool bDotted)
        {
            if (bDotted && Tag == S_OBJECT_IDENTIFIER)
            {
                byte[] encoded = new byte[Data.Length + 2];
                encoded[0] = S_OBJECT_IDENTIFIER;
                encoded[1] = (byte)Data.Length;
                Array.Copy(Data, 0, encoded, 2, Data.Length);
                string oid = new AsnReader(encoded, AsnEncodingRules.DER).ReadObjectIdentifier();
                return oid;
            }
            return BitConverter.ToString(Data).Replace("-", "");
        }
    }
}
