/*
 * Parses a binary personalization record whose fields come in a fixed order. The order is an outer
 * length, a PDD1 block with the AID and transport-key descriptions, a PDD2 block whose
 * processing-step data lists which DGIs need encryption or re-encryption, a log-data block, and an
 * ICC block holding a 0xEF-tagged run of DGIs followed by an optional MAC block. ParseData walks
 * all of this with one running offset. It uses the static length readers for big-endian or BER
 * lengths and fills the public fields and the two DGI lists as it goes. It returns 0 on success,
 * or a 4001–4009 code with errMessage set, so callers must check the code before reading DgiData,
 * Aid or TkData.
 */
using System;
using System.Collections.Generic;
using ServiceInterfaces;

namespace LPParser
{
  public class LpisParser
  {
    #region Fields
    // данные
    public Dictionary<UInt16/*dgi*/, List<byte[]>/*tlv*/> DgiData = null;
    /// <summary>
    /// Filled from ENC entries whose type byte is 0x10 or 0x11.
    /// </summary>
    protected List<UInt16> DgiToRecrypt;
    /// <summary>
    /// Filled from ENC entries whose type byte is 0x0A.
    /// </summary>
    protected List<UInt16> DgiToEncrypt;
    public byte[] Aid = null;
    public TransportKeys TkData = null;
    public string AidStr = "";
    public string CRN = "";
    #endregion

    /// <summary>
    /// logData receives a copy of the log-data block and errMessage is written only on failure; a
    /// failure leaves the fields filled only as far as parsing got.
    /// </summary>
    public UInt32 ParseData(byte[] data, ref byte[] logData, ref string errMessage)
    {
      uint offset = 0;

      byte[] abMckABC = new byte[16];
      byte[] abMckEMV = new byte[32];
      byte[] attkC = new byte[4];

      // Reset first so that results of an earlier call do not survive in these fields.
      DgiData = null;
      Aid = null;
      TkData = null;
      DgiToRecrypt = new List<ushort>();
      DgiToEncrypt = new List<UInt16>();
      try
      {
        // длина model/aid/TKdata //
        uint Lappl = Extract2BytesLen(data, ref offset);
        // The 2-byte outer length must cover exactly the rest of the array, e.g. a 300-byte array
        // needs 298.
        if ((Lappl + 2) != data.Length)
        {
          errMessage = "Wrong Lappl value";
          return 4001;
        }
        // длина всего поля Pdd1 //
        if (data[offset] + 1 > data.Length || data[offset] < data[offset + 1] + 1)
        {
          errMessage = "Wrong Lpdd1 value";
          return 4002;
        }
        // data[2] is the PDD1 length; the check above requires it to fit in the array and to
        // exceed the AID length byte that follows it.
        int len1x = data[offset++];
        // The AID length byte is at index 3, so the AID always starts at index 4, which is why the
        // copy below uses a fixed source index.
        if (data[offset] < 5 || data[offset] > 16)
        {
          errMessage = "Wrong AID length";
          return 4003;
        }
        Aid = new byte[data[offset]];
        Array.Copy(data, 4, Aid, 0, data[offset]);
        AidStr = CommonFunctions.ByteArrayToHexString(Aid);
        offset += (uint)(data[offset] + 1);
        // длина LTK //
        uint len = data[offset++];
        // PDD1 holds the AID length byte, the AID, the LTK byte and LTK bytes of key data, hence
        // the + 2; e.g. a 7-byte AID with 13 key bytes needs a PDD1 length of 22.
        if ((len + Aid.Length + 2) != len1x)
        {
          errMessage = "Wrong length of TKDATA";
          return 4004;
        }
        // Transport-key parsing throws on malformed data, which lands in the outermost catch and
        // returns 4009.
        TkData = new TransportKeys(data, offset, len);
        offset += len;

        try
        {
          // длина Pdd2
          len = Extract2BytesLen(data, ref offset);

          // PDD2 fields are read through a separate cursor, pdd2Offset, so offset later skips the
          // whole block by its declared length whether or not the inner layout is fully walked.
          if (len > 0)
          {
            // длина Pdd2 payload //
            len1x = 0;
            // Holds the name of the field being read so the error message can name it.
            string type = "";
            try
            {
              uint pdd2Offset = offset;
              // IDOWNER
              uint lenProcSteps = 0;
              type = "IDOWNER";
              uint idowner = Extract1ByteLen(data, ref pdd2Offset);
              pdd2Offset += idowner;

              // длина кол-ва PS // 
              type = "PS";
              lenProcSteps = Extract2BytesLen(data, ref pdd2Offset);
              // The IDOWNER length byte, the IDOWNER data and the 2-byte PS length must fit inside
              // PDD2, hence the + 3.
              if ((idowner + lenProcSteps + 3) > len)
              {
                throw new Exception("Length of processing steps data is greater than PDD2 data");
              }
              if (lenProcSteps > 0)
              {
                len1x = (int)lenProcSteps;
                type = "LS";
                lenProcSteps = Extract1ByteLen(data, ref pdd2Offset);
                // The 1-byte LS length plus its own byte must fit in the PS data.
                if ((lenProcSteps + 1) > len1x)
                {
                  throw new Exception("Length of processing step #1 data is greater than length of all processing steps data");
                }
                if (lenProcSteps > 0)
                {
                  // After three RFU bytes comes the 2-byte PDI length; the + 5 below counts those
                  // three bytes and the two length bytes.
                  pdd2Offset += 3; // rfu

                  // длина PSD1 //
                  len1x = (int)lenProcSteps;
                  type = "PDI";
                  lenProcSteps = Extract2BytesLen(data, ref pdd2Offset);
                  if ((lenProcSteps + 5) > len1x)
                  {
                    throw new Exception("Length of PDI data is greater than length of processing step #1 data");
                  }

                  // A PDI of 0 or 1 byte is accepted without reading its content; otherwise ORDER
                  // and VERCNTL must both be zero-length 2-byte fields.
                  if (lenProcSteps > 0 && lenProcSteps > 1)
                  {
                    type = "ORDER";
                    uint tmp = Extract2BytesLen(data, ref pdd2Offset);
                    if (tmp != 0)
                    {
                      throw new Exception("Incorrect PDI data format");
                    }
                    type = "VERCNTL";
                    tmp = Extract2BytesLen(data, ref pdd2Offset);
                    if (tmp != 0)
                    {
                      throw new Exception("Incorrect PDI data format");
                    }

                    // длина поля ENC //
                    len1x = (int)lenProcSteps;
                    type = "ENC";
                    lenProcSteps = Extract2BytesLen(data, ref pdd2Offset);
                    // The + 6 counts the ORDER, VERCNTL and ENC length fields of two bytes each.
                    if ((lenProcSteps + 6) > len1x)
                    {
                      throw new Exception("Length of ENC field is greater than length of PDI data");
                    }
                    // Each ENC entry is a 2-byte big-endian DGI followed by one encryption-type
                    // byte.
                    if (lenProcSteps % 3 != 0)
                    {
                      throw new Exception("Wrong ENC field");
                    }
                    UInt16 dgi = 0;
                    // сохраняем все dgi's для зашифровки/расшифровки
                    for (int i = 0; i < lenProcSteps; i += 3)
                    {
                      // E.g. entry 80 10 0A puts DGI 0x8010 in DgiToEncrypt and 80 10 11 puts it
                      // in DgiToRecrypt; any other type byte fails the parse with 4006.
                      dgi = data[pdd2Offset + i];
                      dgi = (ushort)((dgi << 8) + data[pdd2Offset + i + 1]);
                      if (data[pdd2Offset + i + 2] == 0x11 || data[pdd2Offset + i + 2] == 0x10)
                      {
                        DgiToRecrypt.Add(dgi);
                      }
                      else if (data[pdd2Offset + i + 2] == 0x0A)
                      {
                        DgiToEncrypt.Add(dgi);
                      }
                      else
                      {
                        throw new Exception("Unsupported encryption type in ENC field");
                      }
                    }
                    // The + 10 adds the RANDOM and GROUP length fields to the six bytes already
                    // counted.
                    if ((lenProcSteps + 10) > len1x)
                    {
                      throw new Exception("Incorrect PDI data format");
                    }
                    pdd2Offset += lenProcSteps;

                    type = "RANDOM";
                    tmp = Extract2BytesLen(data, ref pdd2Offset);
                    if (tmp != 0)
                    {
                      throw new Exception("Incorrect PDI data format");
                    }
                    type = "GROUP";
                    tmp = Extract2BytesLen(data, ref pdd2Offset);
                    if (tmp != 0)
                    {
                      throw new Exception("Incorrect PDI data format");
                    }
                  }
                }
              }
            }
            catch (System.Exception ex)
            {
              errMessage = "PDD2: (" + type + ") " + ex.Message;
              return 4006;
            }
          }
          // Advances by the declared PDD2 length, even when it is zero, so offset lands on the
          // log-data length.
          offset += len;
        }
        catch (System.Exception ex)
        {
          errMessage = "Lpdd2: " + ex.Message;
          return 4006;
        }

        try
        {
          // payload
          // длина
          len = Extract2BytesLen(data, ref offset);
          // log data
          logData = new byte[len];
          // Extract2BytesLen has already checked the copy length against the array end.
          Array.Copy(data, offset, logData, 0, len);
          offset += len;
        }
        catch (System.Exception ex)
        {
          errMessage = "LogData: " + ex.Message;
          return 4007;
        }

        try
        {
          // Icc
          len = Extract2BytesLen(data, ref offset);
          // The byte just after the ICC block is the MAC block length, and that block must end the
          // array exactly; e.g. 100 ICC bytes starting at offset 50 with a MAC length of 0x14
          // require a 171-byte array.
          if (offset + len + data[offset + len] + 1 != data.Length)
          {
            throw new Exception("Wrong value of Liccdata");
          }
          if (data[offset++] != 0xEF)
          {
            throw new Exception("Wrong tag of personalization data");
          }
          uint perso_len = ExtractBerTlvLen(data, ref offset, out len1x);
          // The ICC block must be exactly the 0xEF tag, its BER length bytes and the content, so
          // mack_offset lands on the MAC length byte.
          if (perso_len + 1 + len1x != len)
          {
            throw new Exception("Wrong length of personalization data");
          }
          uint mack_offset = offset + perso_len;
          // A MAC length of 0 means there is no MAC block; 0x14 holds a 16-byte key and a 4-byte
          // value, and 0x24 holds a 32-byte key and a 4-byte value.
          if (data[mack_offset] != 0)
          {
            if (data[mack_offset] == 0x0C)
              throw new Exception("Personalization data should be signed with double length DES key");
            if (data[mack_offset] != 0x14 && data[mack_offset] != 0x24)
            {
              throw new Exception("Wrong length of MACDATA block");
            }
            // GetKeyByType matches by bit, so any key whose type includes 0x80 qualifies, as does
            // a lone format-0 key.
            TransKey key = TkData.GetKeyByType((byte)TransportKeys.KeyType.MacKey);
            if (key == null)
            {
              throw new Exception("Description of MACkey encryption transport key isn't found");
            }
            byte[] personalization_mac = null;
            uint datalen = mack_offset + 1;
            // дополненная минимум до 8ми байт длина персовых данных
            len = (uint)((datalen + 8) & ~7);
            personalization_mac = new byte[len];
            if (data[mack_offset] == 0x14)
            {
              Array.Copy(data, datalen, abMckABC, 0, 16);
              Array.Copy(data, datalen + 16, attkC, 0, 4);
            }
            else
            {
              Array.Copy(data, datalen, abMckEMV, 0, 32);
              Array.Copy(data, datalen + 32, attkC, 0, 4);
            }
            // The buffer holds everything up to and including the MAC length byte, then 0x80, then
            // zero bytes up to len.
            Array.Copy(data, personalization_mac, datalen);
            personalization_mac[datalen] = 0x80;
            if (len - (datalen + 1) != 0)
            {
              Array.Clear(personalization_mac, (int)datalen + 1, (int)len - ((int)datalen + 1));
            }
            personalization_mac[datalen] = 0x80;
          }
          DgiData = new Dictionary<UInt16, List<byte[]>>();
          // Each DGI is a 2-byte big-endian tag and a 1-byte length, or 0xFF followed by a 2-byte
          // length, then the value; e.g. 01 01 FF 01 00 gives tag 0x0101 with 256 value bytes.
          while (offset < mack_offset)
          {
            UInt16 tag = (UInt16)((data[offset++] << 8) + data[offset++]);
            uint tlv_len = data[offset++];
            if (tlv_len == 0xFF)
            {
              tlv_len = (uint)((data[offset++] << 8) + data[offset++]);
            }
            // This bound uses the array end rather than mack_offset, so a DGI that runs past the
            // MAC length byte is caught only by the check after the loop.
            if (offset + tlv_len > data.Length)
            {
              throw new Exception("Wrong length of DGI '" + tag.ToString("X4") + "'s");
            }
            byte[] dgi_data = new byte[tlv_len];
            Array.Copy(data, offset, dgi_data, 0, tlv_len);
            offset += tlv_len;
            // A repeated tag is appended to the existing list instead of failing the parse.
            if (!DgiData.ContainsKey(tag))
            {
              List<byte[]> list = new List<byte[]>();
              list.Add(dgi_data);
              DgiData.Add(tag, list);
            }
            else
            {
              DgiData[tag].Add(dgi_data);
            }
          }
          // Ending beyond mack_offset means the last DGI overran the personalization content.
          if (offset != mack_offset)
          {
            throw new Exception("Wrong structure of personalization data");
          }
        }
        catch (System.Exception ex)
        {
          errMessage = "IccData: " + ex.Message;
          return 4008;
        }
      }
      catch (System.Exception ex)
      {
        errMessage = "Personalization data parsing error: " + ex.Message;
        return 4009;
      }
      return 0;
    }

    #region Static Methods

    /// <summary>
    /// Reads a 2-byte big-endian length and moves offset past the two bytes but not past the data;
    /// it throws if either would run beyond the array. E.g. bytes 01 2C give 300.
    /// </summary>
    public static UInt32 Extract2BytesLen(byte[] dataArray, ref uint offset)
    {
      if ((offset + 2) > dataArray.Length)
      {
        throw new ApplicationException("Unexpected end off array");
      }
      uint tmp = dataArray[offset++];
      tmp <<= 8;
      tmp += dataArray[offset++];
      if ((offset + tmp) > dataArray.Length)
      {
        throw new ApplicationException("Length of data exceeds the bounds of array");
      }
      return tmp;
    }

    /// <summary>
    /// Same contract as Extract2BytesLen, for a single length byte.
    /// </summary>
    public static UInt32 Extract1ByteLen(byte[] dataArray, ref uint offset)
    {
      if ((offset + 1) > dataArray.Length)
      {
        throw new ApplicationException("Unexpected end off array");
      }
      uint tmp = dataArray[offset++];
      if ((offset + tmp) > dataArray.Length)
      {
        throw new ApplicationException("Length of data exceeds the bounds of array");
      }
      return tmp;
    }

    /// <summary>
    /// bit 8 = 0; length on one byte
    /// bit 8 = 1; bits 1-7 give the number of following length bytes (up to 4)
    /// </summary>
    public static UInt32 ExtractBerTlvLen(byte[] dataArray, ref uint offset, out int lenOfLen)
    {
      // E.g. 0x45 gives 69 with lenOfLen 1, 81 C8 gives 200 with lenOfLen 2, and 82 01 00 gives
      // 256 with lenOfLen 3.
      uint len = 0;
      if ((dataArray[offset] & 0x80) == 0)
      {
        len = dataArray[offset++];
        lenOfLen = 1;
      }
      else
      {
        // In the long form lenOfLen finally also counts this first byte, so callers get the total
        // number of length bytes.
        lenOfLen = dataArray[offset++] & 0x7F;
        if (lenOfLen > 4)
        {
          throw new ApplicationException("Length of TLV is too long");
        }
        len = 0;
        for (uint i = 0; i < lenOfLen; i++)
        {
          len <<= 8;
          len += (uint)(dataArray[offset++] & 0xFF);
        }
        // 0x81 или 0x82 байт - 1
        lenOfLen += 1;
      }
      return len;
    }

    #endregion
  }
}
