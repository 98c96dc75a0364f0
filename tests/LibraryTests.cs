/*
 * Tests module 007 with XMLActions, which re-encrypts RSA key components through an HsmServer, and
 * the ArithmaCall, GOST, DataValidate, LpisParser, PinPrint, HSMFunctions, EmvTemplate and
 * FileCounter libraries. Helpers build DER RSA keys with AsnWriter, encrypt them under the clear
 * KEK, and split the TLV output back into decrypted components. Tests that need the HSM start an
 * HsmServer and stop it in finally. The counter test restores the shared counter file afterwards.
 */
namespace Tests
{
    using System;
    using System.Collections.Generic;
    using System.Formats.Asn1;
    using System.IO;
    using System.Linq;
    using System.Numerics;
    using System.Security.Cryptography;
    using System.Text;
    using HsmStub;
    using LPParser;
    using ServiceInterfaces;
    using Xunit;

    /// <summary>020 XMLActions through module 007, and the libraries 002, 003 and 006.</summary>
    public class LibraryTests
    {
        /// <summary>
        /// This hex is the KEK encrypted under HsmServer.Lmk. Helpers decrypt it with Lmk to get
        /// the clear key, and Keys() passes it as the PIN key's lmk value.
        /// </summary>
        const string Kek = "00112233445566778899AABBCCDDEEFF";

        static string H(byte[] b)
        {
            return HsmServer.ToHex(b);
        }

        // A PKCS#8 PrivateKeyInfo of a new RSA key, or of a PKCS#1 RSAPrivateKey alone.
        static byte[] PrivateKey(RSAParameters k, bool pkcs8, byte[] dp = null)
        {
            // RSAPrivateKey: version 0, then n, e, d, p, q, dp, dq and qInv as unsigned INTEGERs.
            // dp replaces DP so a test can inject a wrong CRT value.
            AsnWriter rsa = new AsnWriter(AsnEncodingRules.DER);
            rsa.PushSequence();
            rsa.WriteInteger(0);
            foreach (byte[] v in new[] { k.Modulus, k.Exponent, k.D, k.P, k.Q, dp ?? k.DP, k.DQ, k.InverseQ })
                rsa.WriteIntegerUnsigned(v);
            rsa.PopSequence();
            if (!pkcs8)
                return rsa.Encode();
            // PrivateKeyInfo: version 0, an AlgorithmIdentifier with rsaEncryption and NULL
            // parameters, then the RSAPrivateKey in an OCTET STRING.
            AsnWriter w = new AsnWriter(AsnEncodingRules.DER);
            w.PushSequence();
            w.WriteInteger(0);
            w.PushSequence();
            w.WriteObjectIdentifier("1.2.840.113549.1.1.1");
            w.WriteNull();
            w.PopSequence();
            w.WriteOctetString(rsa.Encode());
            w.PopSequence();
            return w.Encode();
        }

        static string Encrypted(byte[] der)
        {
            string hex = H(der);
            // Pads the hex with '0' to a multiple of 16 digits, which is whole 8-byte blocks. For
            // example, 1210 digits gets (16 - 10) % 16 = 6 zeros, giving 1216.
            hex = hex.PadRight(hex.Length + (16 - hex.Length % 16) % 16, '0');
            return HsmServer.Encrypt(HsmServer.Decrypt(HsmServer.Lmk, HsmServer.Hex(Kek)), HsmServer.Hex(hex));
        }

        // TLV values of the output line: tag -> value decrypted with the KEK.
        static Dictionary<string, string> Components(string tlv)
        {
            byte[] key = HsmServer.Decrypt(HsmServer.Lmk, HsmServer.Hex(Kek));
            Dictionary<string, string> list = new Dictionary<string, string>();
            byte[] data = HsmServer.Hex(tlv);
            for (int pos = 0; pos < data.Length;)
            {
                // Each entry is a two-byte tag followed by a length that GetTlvLength reads and
                // advances past by ref. The value is then decrypted with the clear KEK and the
                // position moves past it.
                string tag = H(new[] { data[pos], data[pos + 1] });
                pos += 2;
                uint offset = (uint)pos;
                int length = (int)CommonFunctions.GetTlvLength(data, ref offset);
                pos = (int)offset;
                list[tag] = H(HsmServer.Decrypt(key, data.Skip(pos).Take(length).ToArray()));
                pos += length;
            }
            return list;
        }

        static BigInteger Big(string hex)
        {
            // The leading "0" keeps the result positive: "FF" alone parses as -1, "0FF" as 255.
            return BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber);
        }

        // A key whose qInv is a byte shorter than p.
        static RSAParameters ShortQInvKey()
        {
            BigInteger p = Big("CDB9B49B399B83D4FBAC07CF1B71C8639F8A67115981A7EC5BFA61BD94F50E9C2628AA131CC6B5B63362C8AE14EDDD1E1B4210EE5E5F81BA3297E37DAF328CAB");
            BigInteger q = Big("EEA582627F4325202439E4DA50C96F0D7EB033136518D7D9BD122F322B1ABA72CA841670AA07EF743C85B64A24977B9093B902A889FEFB8BE1476331FCB1E8AD");
            BigInteger d = Big("6F202A7DE55CBE237C2370B6D6971C533FC334C188E199A348B3C614CCC34B624EB3364CCF273D06E186C7A869452FAD0236E83D0DCF0EA2506B168A93C43FF4" +
                               "824684DCF021CE73946FBB4077938F17B12EDD181A1806D5902B3B689C013EB9756A4371EFE61C5D99CAE986CAF107FD5507F0545C3739B7A608C04052A71109");
            Func<BigInteger, byte[]> b = x => HsmServer.Hex(Hex(x));
            // The CRT values come from d, p and q. InverseQ is q^(p-2) mod p, the inverse of q mod
            // p by Fermat since p is prime. b goes through Hex, so each value is big-endian
            // without extra leading zero bytes.
            return new RSAParameters { Modulus = b(p * q), Exponent = b(65537), D = b(d), P = b(p), Q = b(q), DP = b(d % (p - 1)), DQ = b(d % (q - 1)),
                                       InverseQ = b(BigInteger.ModPow(q, p - 2, p)) };
        }

        [Fact]
        public void Asn1PlqReEncryptsTheKeyComponentsAndRejectsBadKeys()
        {
            HsmServer hsm = new HsmServer(0);
            hsm.Start();
            try
            {
                string dir = Harness.NewFolder();
                Directory.CreateDirectory(Path.Combine(dir, "rules"));
                File.WriteAllText(Path.Combine(dir, "rules", "rsa.xml"), File.ReadAllText(Path.Combine(LorroDexTests.Example, "rules", "rsa.xml"))
                    .Replace("<Port>15000</Port>", "<Port>" + hsm.Port + "</Port>"));
                // A fresh 1024-bit key.
                RSAParameters k = new RSACryptoServiceProvider(1024).ExportParameters(true);
                byte[] badDp = (byte[])k.DP.Clone();
                // Flipping the last bit of DP keeps the DER valid but makes dp disagree with d and
                // p.
                badDp[badDp.Length - 1] ^= 1;
                // k0 is a valid PKCS#8 key, k1 has the wrong dp, k2 is PKCS#1 alone and k3 has a
                // short qInv. Each goes into its own request file.
                string[] keys = { Encrypted(PrivateKey(k, true)), Encrypted(PrivateKey(k, true, badDp)), Encrypted(PrivateKey(k, false)),
                                  Encrypted(PrivateKey(ShortQInvKey(), true)) };
                for (int i = 0; i < keys.Length; i++)
                    File.WriteAllText(Path.Combine(dir, "in", "k" + i + ".xml"), "<Request PS=\"VISA\" PLSC=\"RSA1\"><Card><CommonData PAN=\"4111111111111111\"/>" +
                                      "<Keys><Key><RSA>" + keys[i] + "</RSA></Key></Keys></Card></Request>");
                Harness h = new Harness();
                string err;
                // Module 007 with XMLActions from NetTcp.dll and the rsa.xml rules, whose port now
                // names this server.
                Assert.Equal(0, h.Control.Init(Harness.Settings(LorroDexTests.Module(dir, "", LorroDexTests.StaticFormat,
                    "<AdditionalActions><Dll>NetTcp.dll</Dll><Class>XMLActions.Actions</Class></AdditionalActions>", Path.Combine(dir, "rules"))), out err));
                h.Control.Run(out err);

                // An output line is the PAN, then the TLV of re-encrypted components.
                string[] line = File.ReadAllText(Path.Combine(dir, "out", "k0.txt")).Trim().Split(';');
                Assert.Equal("4111111111111111", line[0]);
                Dictionary<string, string> c = Components(line[1]);
                Assert.Equal(new[] { "AA02", "AA01", "AA05", "AA04", "AA03" }, c.Keys.ToArray());
                // StartsWith because decrypted values keep their 8-byte padding. For dp and qInv,
                // leading zeros are trimmed on both sides, since a value may have gained or lost
                // leading zero digits.
                Assert.StartsWith(H(k.P), c["AA02"]);
                Assert.StartsWith(H(k.Q), c["AA01"]);
                Assert.StartsWith(H(k.DP).TrimStart('0'), c["AA05"].TrimStart('0'));
                Assert.StartsWith(H(k.InverseQ).TrimStart('0'), c["AA03"].TrimStart('0'));
                // The bad keys are only reported in the texts. No k1.txt is written, while the
                // short-qInv key still produces k3.txt.
                Assert.Contains("Ошибка проверки PrivateKey : Неверное значение.", h.AllText);
                Assert.Contains("Неверный формат объекта 'PrivateKey'", h.AllText);
                Assert.False(File.Exists(Path.Combine(dir, "out", "k1.txt")));
                Assert.True(File.Exists(Path.Combine(dir, "out", "k3.txt")), "a qInv shorter than p is valid");
            }
            finally
            {
                hsm.Stop();
            }
        }

        static string Hex(BigInteger x)
        {
            // Gives uppercase hex with leading zeros dropped, then one '0' added back for an odd
            // length. For example, 0x0ABC gives "ABC", then "0ABC". Zero gives "".
            string s = x.ToString("X").TrimStart('0');
            return s.Length % 2 == 0 ? s : "0" + s;
        }

        [Fact]
        public void ArithmaComputesModulusExponentAndCrtValues()
        {
            RSAParameters k = new RSACryptoServiceProvider(1024).ExportParameters(true);
            string p = H(k.P), q = H(k.Q), e = H(k.Exponent);
            string n, d, dp, dq, qinv;
            // n must match the key's modulus. d is checked by d·e ≡ 1 mod (p-1)(q-1), so any valid
            // private exponent passes.
            ArithmaCall.ACall.AC_CalcME(p, q, e, out n, out d);
            Assert.Equal(H(k.Modulus), n);
            BigInteger D = Big(d), P = Big(p), Q = Big(q), E = Big(e);
            Assert.Equal(BigInteger.One, D * E % ((P - 1) * (Q - 1)));

            ArithmaCall.ACall.AC_Calc5(p, q, e, out dp, out dq, out qinv);
            Assert.Equal(Hex(D % (P - 1)), dp);
            Assert.Equal(Hex(D % (Q - 1)), dq);
            // qInv is checked by qInv·q ≡ 1 mod p rather than against the key's own bytes.
            Assert.Equal(BigInteger.One, Big(qinv) * Q % P);
            // Non-hex input throws, with the message "2".
            Exception ex = Assert.ThrowsAny<Exception>(() => ArithmaCall.ACall.AC_Calc5("ZZ", q, e, out dp, out dq, out qinv));
            Assert.Equal("2", ex.Message);
        }

        [Fact]
        public void GostHashGivesThePublishedValue()
        {
            byte[] hash = new GOST.GOSTHash().gosthash(Encoding.ASCII.GetBytes("abc"));
            Assert.Equal("B285056DBF18D7392D7677369524DD14747459ED8143997E163B2986F92FD42C", H(hash));
        }

        [Fact]
        public void RunCountAllowsExactlyTheCountSetDataWrote()
        {
            // A unique file in BinDir keeps this counter apart from other runs.
            string name = "dv" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dat";
            File.WriteAllBytes(Path.Combine(Harness.BinDir, name), new byte[128]);
            DataValidate.DValid dv = new DataValidate.DValid();
            string err;
            // SetData writes a limit for "ABC"; the last argument is the number of allowed runs.
            Assert.Equal(0u, dv.SetData(name, "ABC", 8, 2, out err));
            Assert.Equal(0u, dv.CheckData(name, "ABC", 8, out err));
            Assert.Equal(0u, dv.CheckData(name, "ABC", 8, out err));
            // The third check exceeds the two allowed runs. Different data, "XYZ", also fails
            // against this file.
            Assert.Equal(1u, dv.CheckData(name, "ABC", 8, out err));
            Assert.Equal("Проверка запуска : Лимит исчерпан.", err);
            Assert.Equal(1u, dv.CheckData(name, "XYZ", 8, out err));
        }

        // An LPIS record of the PIN application with one transport key for DGIs 8001-8005.
        static byte[] LpisRecord(params byte[][] dgis)
        {
            // tk is a count byte of 1 followed by the key entry. Per the comment above, that entry
            // ties one transport key to DGIs 8001-8005.
            List<byte> tk = new List<byte> { 1 };
            tk.AddRange(HsmServer.Hex("112233445566778899AABB0120000580018002800380048005"));
            byte[] aid = HsmServer.Hex("A000000432900001");
            List<byte> perso = new List<byte>();
            foreach (byte[] d in dgis) perso.AddRange(d);
            List<byte> r = new List<byte>();
            // The header length byte counts what follows it: 1 + 8 + 1 + 26 = 36.
            r.Add((byte)(1 + aid.Length + 1 + tk.Count));
            r.Add((byte)aid.Length); r.AddRange(aid);
            r.Add((byte)tk.Count); r.AddRange(tk);
            // An empty PDD2 block: a two-byte length of 0. Next comes a three-byte log block
            // holding "LOG", then the perso block of EF, a one-byte length and the DGIs.
            r.AddRange(new byte[] { 0, 0 });
            r.AddRange(new byte[] { 0, 3, 0x4C, 0x4F, 0x47 });
            r.AddRange(new byte[] { 0, (byte)(2 + perso.Count), 0xEF, (byte)perso.Count });
            r.AddRange(perso);
            r.Add(0);
            // Prefixes the big-endian body length. With no DGIs the body is 49 bytes, so the
            // prefix is 00 31. Each length field holds one byte, so large perso data would
            // overflow.
            r.InsertRange(0, new[] { (byte)(r.Count >> 8), (byte)r.Count });
            return r.ToArray();
        }

        [Fact]
        public void LpisRecordIsParsedAndAWrongLengthIsRefused()
        {
            // Two entries for DGI 0101 are both kept, in order, in DgiData[0x0101].
            byte[] record = LpisRecord(HsmServer.Hex("0101030A0B0C"), HsmServer.Hex("0101010D"));
            LpisParser parser = new LpisParser();
            byte[] log = null;
            string err = "";
            Assert.Equal(0u, parser.ParseData(record, ref log, ref err));
            Assert.Equal("A000000432900001", parser.AidStr);
            Assert.Equal("LOG", Encoding.ASCII.GetString(log));
            Assert.Equal(new[] { "0A0B0C", "0D" }, parser.DgiData[0x0101].Select(H).ToArray());
            TransKey key = parser.TkData.GetKeyByDgi(0x8002);
            Assert.Equal("112233445566778899AABB", key.KeyName);
            Assert.Equal(0x20, key.KeyType);

            // A PDD2 block whose processing steps run past it.
            List<byte> badPdd2 = new List<byte>(record);
            // The PDD2 block starts after the two-byte prefix, the header length byte and the
            // header: 3 + 36 = 39.
            int pdd2 = 3 + badPdd2[2];
            badPdd2.RemoveRange(pdd2, 2);
            badPdd2.InsertRange(pdd2, new byte[] { 0, 3, 0, 0, 5 });
            // Only the low length byte is raised by 3, matching the five bytes that replaced the
            // two.
            badPdd2[1] += 3;
            Assert.Equal(4006u, parser.ParseData(badPdd2.ToArray(), ref log, ref err));

            // A total length one short of the body gives 4001.
            record[1]--;
            Assert.Equal(4001u, parser.ParseData(record, ref log, ref err));
            Assert.Equal("Wrong Lappl value", err);
        }

        static Dictionary<string, LPISConverter.KeyDescr> Keys()
        {
            // The transport key's name maps to keyrecrypt "PIN", and "PIN" maps to LMK index 1
            // with the encrypted KEK.
            return new Dictionary<string, LPISConverter.KeyDescr>
            {
                { "112233445566778899AABB", new LPISConverter.KeyDescr { keyrecrypt = "PIN" } },
                { "PIN", new LPISConverter.KeyDescr { idxlmk = 1, lmk = Kek } }
            };
        }

        [Fact]
        public void PinPrintTakesThePinFromTheCardNumberOrFromTheHsm()
        {
            LpisParser parser = new LpisParser();
            byte[] log = null;
            string err = "";
            parser.ParseData(LpisRecord(), ref log, ref err);
            // With false, PinPrint needs no HSM: CheckExistsPIN returns nothing missing and fills
            // DGIs 8001 and 9001 with fixed values.
            var pp = new DP_LPISConverter.PinPrint(new NetTcp.NetTcpClient(), new List<LpisParser> { parser }, Keys(), "9643000000000012", false);
            Assert.Empty(pp.CheckExistsPIN());
            Assert.Equal("240012FFFFFFFFFF", H(parser.DgiData[0x8001][0]));
            Assert.Equal("030304", H(parser.DgiData[0x9001][0]));

            HsmServer hsm = new HsmServer(0);
            hsm.Start();
            try
            {
                // Parsed again so the DGIs filled by the first PinPrint do not carry over.
                parser.ParseData(LpisRecord(), ref log, ref err);
                NetTcp.NetTcpClient client = new NetTcp.NetTcpClient();
                client.SetData("127.0.0.1", hsm.Port);
                // With true, the PIN comes from the HSM, and CheckExistsPIN lists DGIs 8001, 8002,
                // 8005, 8003 and 8004 in that order.
                pp = new DP_LPISConverter.PinPrint(client, new List<LpisParser> { parser }, Keys(), "9643000000000012", true);
                Assert.Equal(new ushort[] { 0x8001, 0x8002, 0x8005, 0x8003, 0x8004 }, pp.CheckExistsPIN().ToArray());
                // DGI 8002 decrypted with the clear KEK must be a block of six random digits
                // padded with F.
                string block = H(HsmServer.Decrypt(HsmServer.Decrypt(HsmServer.Lmk, HsmServer.Hex(Kek)), parser.DgiData[0x8002][0]));
                Assert.Matches("^26[0-9]{6}FFFFFFFF$", block);
            }
            finally
            {
                hsm.Stop();
            }
        }

        [Fact]
        public void PinBlockOfALongPinAndAWrongPinKeptOutOfTheMessage()
        {
            // A ten-digit PIN XORed with the PAN gives this fixed block.
            Assert.Equal("0A1225476981EEEE", HSMFunctions.xorPIN("1234567890", "4111111111111111"));
            Exception ex = Assert.ThrowsAny<Exception>(() => HSMFunctions.GetPin(new Dictionary<string, string> { { "PIN", "12a4" } }));
            // The exception for a non-digit PIN must not repeat the PIN.
            Assert.DoesNotContain("12a4", ex.Message);
        }

        [Fact]
        public void TemplateChecksEachAlternativeAndAMandatoryFlagWithSpaces()
        {
            string dir = Harness.NewFolder();
            // Tag 5A, length 8, two prefix alternatives, and a mandatory flag M written with
            // spaces around it.
            File.WriteAllText(Path.Combine(dir, "t.tpl"), "{5A;08;'4111'*|'5555'*; M }\n");
            EmvTemplate t = new EmvTemplate("t.tpl");
            t.ParseTemplate(Path.Combine(dir, "t.tpl"), "");
            Assert.True(t.CheckTag(new EmvTemplate.TagDescription { Tag = "5A", LenInt = 8, Value = "5555666677778888" }));
            // A value matching neither alternative throws instead of returning false.
            Assert.ThrowsAny<Exception>(() => t.CheckTag(new EmvTemplate.TagDescription { Tag = "5A", LenInt = 8, Value = "6666666677778888" }));
            Assert.False(t.CheckList(new Dictionary<string, EmvTemplate.TagDescription>()), "5A is mandatory");
        }

        [Fact]
        public void ADamagedCounterFileIsReportedAndKept()
        {
            string file = Path.Combine(Harness.BinDir, FileCounter.FileName);
            // The counter file in BinDir is shared, so its content is saved and restored, or
            // deleted if it did not exist.
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                File.WriteAllText(file, "<ExchangeData><Counters><Point Code=\"A\" Counter=\"7\"");
                // Truncated XML makes GetFileCounter throw, and the file must be left byte for
                // byte as written.
                Assert.ThrowsAny<Exception>(() => FileCounter.GetFileCounter("B"));
                Assert.Equal("<ExchangeData><Counters><Point Code=\"A\" Counter=\"7\"", File.ReadAllText(file));
            }
            finally
            {
                if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
            }
        }
    }
}

