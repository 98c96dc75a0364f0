/*
 * Parses the transport-key descriptions from the PDD1 block and looks them up by DGI or by key
 * type. TransportKeys reads a FORMATtk byte and then either one description (format 0) or a run of
 * descriptions (format 1). The TransKey constructor decodes each description and advances a shared
 * offset. A format-0 key gets KeyType 255 and, as the only entry, answers every lookup.
 */
using System;
using System.Collections.Generic;
using ServiceInterfaces;

namespace LPParser
{
  public class TransKey
  {
    public string KeyName = null;
    public byte KeyVersion = 0;
    public byte KeyType = 0;
    public UInt16[] DgiList = null;
    public byte CMODE = 0;

    public TransKey()
    {
    }

    /// <summary>
    /// Reads 11 name bytes as hex text and a version byte; format 1 then adds type, CMODE, a DGI
    /// count and that many big-endian DGIs, so a description takes 15 + 2 × count bytes. maxOffset
    /// is the exclusive end of the key data.
    /// </summary>
    public TransKey(byte[] data, uint maxOffset, byte formatTk, ref uint offset)
    {
      DgiList = null;
      KeyName = CommonFunctions.ByteArrayToHexString(data, (int)offset, 11);
      offset += (11);
      KeyVersion = data[offset++];
      if (formatTk == 0)
      {
        KeyType = 255;
        return;
      }
      if (maxOffset < offset + 3)
        throw new Exception("Unexpected end of TK description");

      KeyType = data[offset++];
      CMODE = data[offset++];

      int count = data[offset++];
      if (maxOffset < offset + 2 * count)
        throw new Exception("Unexpected end of DGI list of TK description");

      DgiList = new UInt16[count];

      for(int i=0; i<count; i++)
      {
        DgiList[i] = (UInt16)(data[offset++] << 8);
        DgiList[i] += (UInt16)data[offset++];
      }
    }
  }

  public class TransportKeys
  {
    public List<TransKey> TkList = null;

    public TransportKeys(byte[] data, uint offset, uint len)
    {
      uint endOffset = offset + len;
      TkList = new List<TransKey>();
      if (len == 0)       
        return;
      TransKey tk;

      switch (data[offset])
      {
        case 0:
          // The 13 bytes are the format byte, 11 name bytes and the version byte.
          if (len != 13)
            throw new Exception("Value of Ltk is incompatible with value of FORMATtk");
          ++offset;
          tk = new TransKey(data, endOffset, 0, ref offset);          
          TkList.Add(tk);
          return;
        case 1:
          // 16 is the format byte plus the smallest format-1 description: 12 bytes of name and
          // version and 3 for type, CMODE and count.
          if (len < 16)
            throw new Exception("Value of Ltk is too small for this value of FORMATtk");
          break;
        default:
          throw new Exception("Wrong value of FORMATtk");
      }
      uint pos = offset + 1;
      // Descriptions are read back to back, and the last must end exactly at the block end or
      // parsing throws.
      while (pos - offset < len)
      {
        tk = new TransKey(data, endOffset, 1, ref pos);
        TkList.Add(tk);
      }
      if (pos != (offset + len))
        throw new Exception("Wrong length of TKDATA block");
    }

    /// <summary>
    /// Each value is a single bit, so GetKeyByType can test it against a key's type byte.
    /// </summary>
    public enum KeyType : byte
    {
      MacKey = 0x80,
      GeneralAlgKey = 0x20,
      RandomAlgKey = 0x40
    }

    public TransKey GetKeyByDgi(UInt16 dgi)
    {
      if (TkList == null || TkList.Count == 0)
      {
        throw new Exception("Description of transport keys isn't found");
      }
      // A lone format-0 key has no DGI list and serves every DGI.
      if (TkList.Count == 1 && TkList[0].KeyType == 255)
      {
        return TkList[0];
      }
      foreach (TransKey tk in TkList)
      {
        int len = tk.DgiList.Length;
        for (int i = 0; i < len; ++i)
          if (tk.DgiList[i] == dgi)
            return tk;
      }
      return null;
    }

    public TransKey GetKeyByType(byte keyType)
    {
      if (TkList == null || TkList.Count == 0)
      {
        throw new Exception("Description of transport keys isn't found");
      }
      if (TkList.Count == 1 && TkList[0].KeyType == 255)
      {
        return TkList[0];
      }
      // Matching is bitwise, so the first key sharing any bit with keyType is returned, or null if
      // none does.
      foreach (TransKey tk in TkList)
        if ((tk.KeyType & keyType) != 0)
          return tk;

      return null;
    }
  }
}
