/*
 * Computes a 256-bit hash of a byte array in 32-byte blocks. gosthash resets the state, builds the
 * combined substitution table, feeds the whole input to gost_update, and finishes with gost_final.
 * Each full block is added to a running 256-bit checksum and then compressed into the hash state.
 * Compression runs a 32-round Feistel cipher, keyed from the state and the block, over each 64-bit
 * quarter of the state, then applies fixed XOR and shift mixing. State lives in instance fields,
 * so calls on one instance must not overlap.
 */
using System;

namespace GOST
{
    public class GOSTHash
    {
        /// <summary>
        /// Total bytes fed so far. Its low five bits give the fill of the pending block, and it
        /// becomes the length block in gost_final.
        /// </summary>
        private uint length;
        /* Number of bytes left to pad */
        private uint left;
        /* Left and right parts of hashed block */
        private uint r;
        private uint l;

        /// <summary>
        /// Current chaining value, eight 32-bit words, little-endian word order.
        /// </summary>
        private uint[] hash = new uint[8];
        /// <summary>
        /// Running 256-bit checksum of all processed blocks, stored as eight words with word 0
        /// least significant.
        /// </summary>
        private uint[] sum = new uint[8];
        /// <summary>
        /// Pending input bytes, one byte per element in slots 0..31, kept until a full block is
        /// available.
        /// </summary>
        private uint[] message = new uint[32];


        /// <summary>
        /// Eight rows of sixteen 4-bit substitutions. They are used only to build gost_sbox.
        /// </summary>
        private static readonly uint[,] sbox =
  {
	  { 10, 4, 5, 6, 8, 1, 3, 7, 13, 12, 14, 0, 9, 2, 11, 15 },
	  { 5, 15, 4, 0, 2, 13, 11, 9, 1, 7, 6, 3, 12, 14, 10, 8 },
	  { 7, 15, 12, 14, 9, 4, 1, 0, 3, 11, 5, 2, 6, 10, 8, 13 },
	  { 4, 10, 7, 12, 0, 15, 2, 8, 14, 1, 6, 5, 13, 11, 9, 3 },
	  { 7, 6, 4, 11, 9, 12, 2, 10, 1, 8, 0, 14, 15, 13, 3, 5 },
	  { 7, 6, 2, 4, 13, 9, 15, 0, 10, 1, 5, 11, 8, 14, 12, 3 },
	  { 13, 14, 4, 1, 7, 0, 5, 10, 3, 12, 8, 15, 6, 2, 9, 11 },
	  { 1, 3, 10, 9, 5, 11, 4, 15, 8, 6, 7, 14, 13, 0, 2, 12 }
    };
        /// <summary>
        /// Combined lookup table. Each entry substitutes a whole byte through two rows of sbox and
        /// already places the result rotated left by 11 bits within the word.
        /// </summary>
        uint[,] gost_sbox = new uint[4, 256];

        public GOSTHash()
        {
        }
        /// <summary>
        /// Clears the hash, checksum and buffer, and resets length to zero.
        /// </summary>
        private void gost_init()
        {
            for (int i = 0; i < 8; i++)
            {
                hash[i] = 0;
                sum[i] = 0;

                message[4 * i] = 0;
                message[4 * i + 1] = 0;
                message[4 * i + 2] = 0;
                message[4 * i + 3] = 0;
            }

            length = 0;
        }

        /// <summary>
        /// Two Feistel rounds: key plus the right half, added modulo 2^32, is substituted byte by
        /// byte and rotated through the table lookups, then XORed into the left half. The same is
        /// then done from left into right.
        /// </summary>
        private void GOST_ENCRYPT_ROUND(uint key1, uint key2)
        {
            uint t;
            t = key1 + r;
            l ^= gost_sbox[0, t & 0xff] ^ gost_sbox[1, (t >> 8) & 0xff] ^ gost_sbox[2, (t >> 16) & 0xff] ^ gost_sbox[3, (t >> 24) & 0xff];
            t = key2 + l;
            r ^= gost_sbox[0, t & 0xff] ^ gost_sbox[1, (t >> 8) & 0xff] ^ gost_sbox[2, (t >> 16) & 0xff] ^ gost_sbox[3, (t >> 24) & 0xff];
        }

        /// <summary>
        /// Encrypts the half-block varhash[ii] (taken as r) and varhash[ii+1] (taken as l) with 32
        /// rounds. Keys are used in order 0..7 three times and then in reverse order 7..0.
        /// </summary>
        private void GOST_ENCRYPT(int ii, uint[] key, uint[] varhash, out uint bl, out uint br)
        {
            r = varhash[ii];
            l = varhash[ii + 1];

            GOST_ENCRYPT_ROUND(key[0], key[1]);
            GOST_ENCRYPT_ROUND(key[2], key[3]);
            GOST_ENCRYPT_ROUND(key[4], key[5]);
            GOST_ENCRYPT_ROUND(key[6], key[7]);

            GOST_ENCRYPT_ROUND(key[0], key[1]);
            GOST_ENCRYPT_ROUND(key[2], key[3]);
            GOST_ENCRYPT_ROUND(key[4], key[5]);
            GOST_ENCRYPT_ROUND(key[6], key[7]);

            GOST_ENCRYPT_ROUND(key[0], key[1]);
            GOST_ENCRYPT_ROUND(key[2], key[3]);
            GOST_ENCRYPT_ROUND(key[4], key[5]);
            GOST_ENCRYPT_ROUND(key[6], key[7]);

            GOST_ENCRYPT_ROUND(key[7], key[6]);
            GOST_ENCRYPT_ROUND(key[5], key[4]);
            GOST_ENCRYPT_ROUND(key[3], key[2]);
            GOST_ENCRYPT_ROUND(key[1], key[0]);

            // The halves come back swapped: bl gets l and br gets r.
            bl = l;
            br = r;
        }

        /// <summary>
        /// Compresses one 8-word block into hash. u starts as the state, v as the block, and w as
        /// their XOR. Each pass of the loop derives eight key words from w and encrypts state words
        /// step and step+1.
        /// </summary>
        private void gost_block_compress(uint[] block)
        {
            uint[] key = new uint[8],
           u = new uint[8], v = new uint[8], w = new uint[8], s1 = new uint[8];

            int i;
            int step = 0;

            for (i = 0; i < 8; i++)
            {
                u[i] = hash[i];
                v[i] = block[i];
            }

            // The first key set comes from the state XOR the block. Later key sets come from the
            // updated u and v below.
            w[0] = u[0] ^ v[0];
            w[1] = u[1] ^ v[1];
            w[2] = u[2] ^ v[2];
            w[3] = u[3] ^ v[3];
            w[4] = u[4] ^ v[4];
            w[5] = u[5] ^ v[5];
            w[6] = u[6] ^ v[6];
            w[7] = u[7] ^ v[7];

            // основной цикл
            do
            {
                // key generation
                key[0] = (w[0] & 0xff) | ((w[2] & 0xff) << 8) | ((w[4] & 0xff) << 16) | ((w[6] & 0xff) << 24);
                key[1] = ((w[0] & 0xff00) >> 8) | (w[2] & 0xff00) | ((w[4] & 0xff00) << 8) | ((w[6] & 0xff00) << 16);
                key[2] =
                    ((w[0] & 0xff0000) >> 16) | ((w[2] & 0xff0000) >> 8) | (w[4] & 0xff0000) | ((w[6] & 0xff0000) << 8);
                key[3] =
                    ((w[0] & 0xff000000) >> 24) | ((w[2] & 0xff000000) >> 16) | ((w[4] & 0xff000000) >>
                                                                                 8) | (w[6] & 0xff000000);

                // The odd words of w give key words 4 to 7 by the same byte transposition that the
                // even words give for key words 0 to 3.
                key[4] = (w[1] & 0xff) | ((w[3] & 0xff) << 8) | ((w[5] & 0xff) << 16) | ((w[7] & 0xff) << 24);
                key[5] = ((w[1] & 0xff00) >> 8) | (w[3] & 0xff00) | ((w[5] & 0xff00) << 8) | ((w[7] & 0xff00) << 16);
                key[6] =
                    ((w[1] & 0xff0000) >> 16) | ((w[3] & 0xff0000) >> 8) | (w[5] & 0xff0000) | ((w[7] & 0xff0000) << 8);
                key[7] =
                    ((w[1] & 0xff000000) >> 24) | ((w[3] & 0xff000000) >> 16) | ((w[5] & 0xff000000) >>
                                                                                8) | (w[7] & 0xff000000);

                // After steps 0, 2, 4 and 6, s1 holds the four encrypted quarters of the old state
                // in order.
                GOST_ENCRYPT(step, key, hash, out s1[step], out s1[step + 1]);


                // Step 0 and step 4 shift u and v by two words and fold in XORs. Step 2 does the
                // same and also XORs constants into u. Step 6 exits once its encryption is stored.
                if (step == 0)
                {
                    w[0] = u[2] ^ v[4];
                    w[1] = u[3] ^ v[5];
                    w[2] = u[4] ^ v[6];
                    w[3] = u[5] ^ v[7];
                    w[4] = u[6] ^ (v[0] ^= v[2]);
                    w[5] = u[7] ^ (v[1] ^= v[3]);
                    w[6] = (u[0] ^= u[2]) ^ (v[2] ^= v[4]);
                    w[7] = (u[1] ^= u[3]) ^ (v[3] ^= v[5]);
                }
                else if ((step & 2) != 0)
                {
                    // Exits here before any further update of u, v or w.
                    if (step == 6)
                        break;
                    u[2] ^= u[4] ^ 0xFF;
                    u[3] ^= u[5] ^ 0xFF00FFFF;
                    u[4] ^= 0xFF00FF00;
                    u[5] ^= 0xFF00FF00;
                    u[6] ^= 0xFF00FF;
                    u[7] ^= 0xFF00FF;
                    u[0] ^= 0xFFFF00;
                    u[1] ^= 0xFF0000FF;

                    w[0] = u[4] ^ v[0];
                    w[2] = u[6] ^ v[2];
                    w[4] = u[0] ^ (v[4] ^= v[6]);
                    w[6] = u[2] ^ (v[6] ^= v[0]);
                    w[1] = u[5] ^ v[1];
                    w[3] = u[7] ^ v[3];
                    w[5] = u[1] ^ (v[5] ^= v[7]);
                    w[7] = u[3] ^ (v[7] ^= v[1]);
                }
                else
                {
                    w[0] = u[6] ^ v[4];
                    w[1] = u[7] ^ v[5];
                    w[2] = u[0] ^ v[6];
                    w[3] = u[1] ^ v[7];
                    w[4] = u[2] ^ (v[0] ^= v[2]);
                    w[5] = u[3] ^ (v[1] ^= v[3]);
                    w[6] = (u[4] ^= u[6]) ^ (v[2] ^= v[4]);
                    w[7] = (u[5] ^= u[7]) ^ (v[3] ^= v[5]);
                }

                step = step + 2;
            }
            while (true);

            // Mixes the cipher output by shifting and XORing 16-bit halves and combines it with
            // the block. The result is then combined with the old state below, and mixed again
            // into the new hash.
            u[0] = block[0] ^ s1[6];
            u[1] = block[1] ^ s1[7];
            u[2] =
                block[2] ^ ((s1[0] << 16) ^ (s1[0] >> 16) ^ (s1[0] & 0xffff) ^ (s1[1] & 0xffff) ^ (s1[1] >> 16) ^
                            (s1[2] << 16) ^ s1[6] ^ (s1[6] << 16) ^ (s1[7] & 0xffff0000) ^ (s1[7] >> 16));
            u[3] =
                block[3] ^ ((s1[0] & 0xffff) ^ (s1[0] << 16) ^ (s1[1] & 0xffff) ^ (s1[1] << 16) ^ (s1[1] >> 16) ^
                            (s1[2] << 16) ^ (s1[2] >> 16) ^ (s1[3] << 16) ^ s1[6] ^ (s1[6] << 16) ^ (s1[6] >> 16) ^
                            (s1[7] & 0xffff) ^ (s1[7] << 16) ^ (s1[7] >> 16));
            u[4] =
                block[4] ^ ((s1[0] & 0xffff0000) ^ (s1[0] << 16) ^ (s1[0] >> 16) ^ (s1[1] & 0xffff0000) ^
                            (s1[1] >> 16) ^ (s1[2] << 16) ^ (s1[2] >> 16) ^ (s1[3] << 16) ^ (s1[3] >> 16) ^ (s1[4] << 16) ^
                            (s1[6] << 16) ^ (s1[6] >> 16) ^ (s1[7] & 0xffff) ^ (s1[7] << 16) ^ (s1[7] >> 16));

            u[5] =
                block[5] ^ ((s1[0] << 16) ^ (s1[0] >> 16) ^ (s1[0] & 0xffff0000) ^ (s1[1] & 0xffff) ^ (s1[2]) ^
                            (s1[2] >> 16) ^ (s1[3] << 16) ^ (s1[3] >> 16) ^ (s1[4] << 16) ^ (s1[4] >> 16) ^ (s1[5] << 16) ^
                            (s1[6] << 16) ^ (s1[6] >> 16) ^ (s1[7] & 0xffff0000) ^ (s1[7] << 16) ^ (s1[7] >> 16));

            u[6] =
                block[6] ^ ((s1[0]) ^ (s1[1] >> 16) ^ (s1[2] << 16) ^ (s1[3]) ^ (s1[3] >> 16) ^ (s1[4] << 16) ^
                            (s1[4] >> 16) ^ (s1[5] << 16) ^ (s1[5] >> 16) ^ (s1[6]) ^ (s1[6] << 16) ^ (s1[6] >> 16) ^
                            (s1[7] << 16));
            u[7] =
                block[7] ^ ((s1[0] & 0xffff0000) ^ (s1[0] << 16) ^ (s1[1] & 0xffff) ^ (s1[1] << 16) ^ (s1[2] >> 16) ^
                            (s1[3] << 16) ^ (s1[4]) ^ (s1[4] >> 16) ^ (s1[5] << 16) ^ (s1[5] >> 16) ^ (s1[6] >> 16) ^
                            (s1[7] & 0xffff) ^ (s1[7] << 16) ^ (s1[7] >> 16));

            v[0] = hash[0] ^ (u[1] << 16) ^ (u[0] >> 16);
            v[1] = hash[1] ^ (u[2] << 16) ^ (u[1] >> 16);
            v[2] = hash[2] ^ (u[3] << 16) ^ (u[2] >> 16);
            v[3] = hash[3] ^ (u[4] << 16) ^ (u[3] >> 16);
            v[4] = hash[4] ^ (u[5] << 16) ^ (u[4] >> 16);
            v[5] = hash[5] ^ (u[6] << 16) ^ (u[5] >> 16);
            v[6] = hash[6] ^ (u[7] << 16) ^ (u[6] >> 16);
            v[7] =
                hash[7] ^ ((u[0] & 0xffff0000) ^ (u[0] << 16) ^ (u[1] & 0xffff0000) ^ (u[1] << 16) ^ (u[6] << 16) ^
                           (u[7] & 0xffff0000) ^ (u[7] >> 16));

            hash[0] =
                (v[0] & 0xffff0000) ^ (v[0] << 16) ^ (v[0] >> 16) ^ (v[1] >> 16) ^ (v[1] & 0xffff0000) ^ (v[2] << 16) ^
                (v[3] >> 16) ^ (v[4] << 16) ^ (v[5] >> 16) ^ v[5] ^ (v[6] >> 16) ^ (v[7] << 16) ^ (v[7] >> 16) ^
                (v[7] & 0xffff);
            hash[1] =
                (v[0] << 16) ^ (v[0] >> 16) ^ (v[0] & 0xffff0000) ^ (v[1] & 0xffff) ^ v[2] ^ (v[2] >> 16) ^ (v[3] << 16) ^
                (v[4] >> 16) ^ (v[5] << 16) ^ (v[6] << 16) ^ v[6] ^ (v[7] & 0xffff0000) ^ (v[7] >> 16);
            hash[2] =
                (v[0] & 0xffff) ^ (v[0] << 16) ^ (v[1] << 16) ^ (v[1] >> 16) ^ (v[1] & 0xffff0000) ^ (v[2] << 16) ^
                (v[3] >> 16) ^ v[3] ^ (v[4] << 16) ^ (v[5] >> 16) ^ v[6] ^ (v[6] >> 16) ^ (v[7] & 0xffff) ^ (v[7] << 16) ^
                (v[7] >> 16);
            hash[3] =
                (v[0] << 16) ^ (v[0] >> 16) ^ (v[0] & 0xffff0000) ^ (v[1] & 0xffff0000) ^ (v[1] >> 16) ^ (v[2] << 16) ^
                (v[2] >> 16) ^ v[2] ^ (v[3] << 16) ^ (v[4] >> 16) ^ v[4] ^ (v[5] << 16) ^ (v[6] << 16) ^ (v[7] & 0xffff) ^
                (v[7] >> 16);
            hash[4] =
                (v[0] >> 16) ^ (v[1] << 16) ^ v[1] ^ (v[2] >> 16) ^ v[2] ^ (v[3] << 16) ^ (v[3] >> 16) ^ v[3] ^
                (v[4] << 16) ^ (v[5] >> 16) ^ v[5] ^ (v[6] << 16) ^ (v[6] >> 16) ^ (v[7] << 16);
            hash[5] =
                (v[0] << 16) ^ (v[0] & 0xffff0000) ^ (v[1] << 16) ^ (v[1] >> 16) ^ (v[1] & 0xffff0000) ^ (v[2] << 16) ^
                v[2] ^ (v[3] >> 16) ^ v[3] ^ (v[4] << 16) ^ (v[4] >> 16) ^ v[4] ^ (v[5] << 16) ^ (v[6] << 16) ^
                (v[6] >> 16) ^ v[6] ^ (v[7] << 16) ^ (v[7] >> 16) ^ (v[7] & 0xffff0000);
            hash[6] =
                v[0] ^ v[2] ^ (v[2] >> 16) ^ v[3] ^ (v[3] << 16) ^ v[4] ^ (v[4] >> 16) ^ (v[5] << 16) ^ (v[5] >> 16) ^
                v[5] ^ (v[6] << 16) ^ (v[6] >> 16) ^ v[6] ^ (v[7] << 16) ^ v[7];
            hash[7] =
                v[0] ^ (v[0] >> 16) ^ (v[1] << 16) ^ (v[1] >> 16) ^ (v[2] << 16) ^ (v[3] >> 16) ^ v[3] ^ (v[4] << 16) ^
                v[4] ^ (v[5] >> 16) ^ v[5] ^ (v[6] << 16) ^ (v[6] >> 16) ^ (v[7] << 16) ^ v[7];
        }

        /// <summary>
        /// Adds block into sum as 256-bit integers, word by word. Each word splits into a 24-bit
        /// low part and a high byte, so the carry is visible in bit 8 of tmp. Example: sum word
        /// 0xFFFFFFFF plus block word 1 gives low 0x1000000, tmp = 0xFF + 0 + 1 = 0x100, stored
        /// word 0 and carry 1. The carry out of word 7 is dropped.
        /// </summary>
        private void gost_compute_sum_and_hash(uint[] block)
        {
            uint carry = 0, tmp;
            int i;

            /* compute the control sum */
            for (i = 0; i < 8; i++)
            {
                tmp = sum[i] >> 0x18;

                sum[i] = (sum[i] & 0xffffff) + (block[i] & 0xffffff) + carry;

                tmp = tmp + (block[i] >> 0x18) + (sum[i] >> 0x18);

                sum[i] = (sum[i] & 0xffffff) | ((tmp & 0xff) << 0x18);

                carry = ((tmp & 0x100) != 0) ? ((uint)1) : ((uint)0);
            }
            gost_block_compress(block);
        }

        /// <summary>
        /// Appends _size bytes, compressing each completed 32-byte block. Example: from an empty
        /// state, 40 bytes give one block processed and 8 bytes left in message, with length 40.
        /// </summary>
        private void gost_update(byte[] _msg, uint _size)
        {
            // Taken before length grows, so pos is how many bytes are already waiting in message.
            uint pos = length & 31;
            uint offset = 0;
            uint size = _size;
            uint[] block = new uint[8];
            int i;

            length += size;
            if (pos != 0)
            {
                left = 32 - pos;
                // Still short of a full block, so the bytes are only buffered.
                if (size < left)
                {
                    for (i = 0; i < size; i++)
                    {
                        message[pos + i] = _msg[i];
                    }
                    return;
                }
                for (i = 0; i < left; i++)
                {
                    message[pos + i] = _msg[i];
                }

                for (i = 0; i < 8; i++)
                {
                    // Packs four buffered bytes into each word, least significant byte first.
                    block[i] = (message[4 * i] & 0xff) | ((message[4 * i + 1] & 0xff) << 8) |
                           ((message[4 * i + 2] & 0xff) << 16) | ((message[4 * i + 3] & 0xff) << 24);
                }
                gost_compute_sum_and_hash(block);

                offset += left;
                size -= left;
            }

            while (size >= 32)
            {
                for (i = 0; i < 8; i++)
                {
                    message[4 * i] = _msg[offset + 4 * i];
                    message[4 * i + 1] = _msg[offset + 4 * i + 1];
                    message[4 * i + 2] = _msg[offset + 4 * i + 2];
                    message[4 * i + 3] = _msg[offset + 4 * i + 3];

                    block[i] = (message[4 * i] & 0xff) | ((message[4 * i + 1] & 0xff) << 8) |
                           ((message[4 * i + 2] & 0xff) << 16) | ((message[4 * i + 3] & 0xff) << 24);
                }
                gost_compute_sum_and_hash(block);

                offset += 32;
                size -= 32;
            }

            // The tail of fewer than 32 bytes starts at slot 0, since any earlier partial block
            // has been consumed.
            if (size != 0)
            {
                for (i = 0; i < size; i++)
                {
                    message[i] = _msg[offset + i];
                }
            }
        }

        /// <summary>
        /// Pads a waiting partial block with zeros and processes it through the checksum like any
        /// block. Then it compresses a length block and finally the checksum, neither of which is
        /// added to the checksum. For empty input, only those last two compressions run.
        /// </summary>
        private void gost_final()
        {
            uint pos = length & 31;
            uint[] block = new uint[8];
            int i;

            if (pos > 0)
            {
                for (i = 0; i < 32 - pos; i++)
                {
                    message[pos + i] = 0;
                }
                for (i = 0; i < 8; i++)
                {
                    block[i] = (message[4 * i] & 0xff) | ((message[4 * i + 1] & 0xff) << 8) |
                           ((message[4 * i + 2] & 0xff) << 16) | ((message[4 * i + 3] & 0xff) << 24);
                }
                gost_compute_sum_and_hash(block);

            }
            // Bit count of the message: low 32 bits in word 0, the three bits shifted out in word
            // 1.
            block[0] = length << 3;
            block[1] = length >> 29;
            for (i = 2; i < 8; i++)
            {
                block[i] = 0;
            }

            gost_block_compress(block);
            gost_block_compress(sum);
        }

        /// <summary>
        /// Rotates left by n modulo 32.
        /// </summary>
        private uint rol(uint word, int n)
        {
            return (word << (n & 31)) | (word >> (32 - (n & 31)));
        }

        /// <summary>
        /// Fills gost_sbox. Entry j = 16*hi + lo combines sbox rows 0,1 in table 0, rows 2,3 in
        /// table 1, rows 4,5 in table 2 and rows 6,7 in table 3. Each row pair covers one byte of
        /// the round input and is placed at that byte's position rotated left by 11 bits: bits
        /// 11..18, 19..26, 27..2 and 3..10 in turn.
        /// </summary>
        private void gost_init_table()
        {

            int j;
            uint o1, o2, o3, o4;
            uint l;

            j = 0;

            for (l = 0; l < 16; l++)
            {
                o1 = sbox[1, l] << 15;
                o2 = sbox[3, l] << 23;
                o3 = rol(sbox[5, l], 31);
                o4 = sbox[7, l] << 7;

                for (int i = 0; i < 16; i++)
                {
                    gost_sbox[0, j] = o1 | (sbox[0, i] << 11);
                    gost_sbox[1, j] = o2 | (sbox[2, i] << 19);
                    gost_sbox[2, j] = o3 | (sbox[4, i] << 27);
                    gost_sbox[3, j] = o4 | (sbox[6, i] << 3);
                    j++;
                }

            }
        }

        /// <summary>
        /// Returns the 32-byte hash of x, with each state word written least significant byte
        /// first. Every call starts from a cleared state, so an instance can be reused.
        /// </summary>
        public byte[] gosthash(byte[] x)
        {
            gost_init();
            // The table is rebuilt on every call, because the constructor leaves it empty.
            gost_init_table();
            gost_update(x, (uint)x.Length);
            gost_final();
            int j = 0;
            byte[] result = new byte[32];
            byte[] buf = new byte[4];
            for (int i = 0; i < 8; i++)
            {
                buf[0] = (byte)(hash[i] & 0xff);
                buf[1] = (byte)((hash[i] >> 8) & 0xff);
                buf[2] = (byte)((hash[i] >> 16) & 0xff);
                buf[3] = (byte)((hash[i] >> 24) & 0xff);
                Array.Copy(buf, 0, result, j, 4);
                j += 4;
            }
            return result;
        }
    }
}
