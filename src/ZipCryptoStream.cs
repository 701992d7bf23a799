/*
 * Implements the traditional ZIP stream cipher as a pass-through stream. Read decrypts bytes from
 * the base stream and Write encrypts them before passing them on, while seeking, length and
 * flushing go straight to the base stream. Three 32-bit keys seeded from the owner's password are
 * advanced by every byte processed, so bytes must pass strictly in order. Before reading,
 * VerifyPassword consumes and checks the 12-byte encryption header; before writing, WriteHeader
 * fills one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using C1.C1Zip;

internal class ZipCryptoStream : Stream
{
    private Stream _baseStream;

    private C1ZipFile _file;
    private C1ZipEntry _entry;
    private string _password;

    /// <summary>
    /// Cipher state; every encrypted or decrypted byte changes it.
    /// </summary>
    private uint[] _keys;
    private long _crc;
    private IChecksum _crc32;

    /// <summary>
    /// Length of the encryption header that precedes the entry's data.
    /// </summary>
    internal const int EncryptionHeaderSize = 12;

    // ctors---------------------------------------------
    internal ZipCryptoStream(C1ZipEntry entry, Stream stream)
    {
        _keys = new uint[3];

        _baseStream = stream;
        _entry = entry;
        _file = entry.Owner;
        _password = _file.Password;
        _crc32 = new Crc32();
    }

    // methods-------------------------------------------
    public override bool CanRead
    {
        get { return _baseStream.CanRead; }
    }

    public override bool CanWrite
    {
        get { return _baseStream.CanWrite; }
    }

    public override bool CanSeek
    {
        get { return _baseStream.CanSeek; }
    }

    public override long Length
    {
        get { return _baseStream.Length; }
    }

    public override long Position
    {
        get { return _baseStream.Position; }
        set { _baseStream.Position = value; }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        return _baseStream.Seek(offset, origin);
    }

    public override void SetLength(long value)
    {
        _baseStream.SetLength(value);
    }

    public override void Flush()
    {
        _baseStream.Flush();
    }

    public override void Close()
    {
        _baseStream.Close();
    }

    /// <summary>
    /// Decrypts in place only the bytes actually read, keeping the key state in step with the base
    /// stream.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
		count = _baseStream.Read(buffer, offset, count);
        for (int i = 0; i < count; i++)
        {
            buffer[offset + i] = DecryptByte(buffer[offset + i]);
        }
		return count;
	}

    /// <summary>
    /// The caller's buffer is encrypted in place and stays encrypted after the call.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        // Encrypt data
        EncryptBuffer(buffer, offset, count);

        // Compute CRC-32
        _crc = _crc32.Update(_crc, buffer, offset, count);

        // Write in base
        _baseStream.Write(buffer, offset, count);
    }

    internal bool VerifyPassword()
    {
        InitKeys();
        return ValidateDecryptHeader();
    }

    internal void DecryptBuffer(byte[] buffer, int count)
    {
        for (int i = 0; i < count; i++)
        {
            buffer[i] = DecryptByte(buffer[i]);
        }
    }

    /// <summary>
    /// The keystream byte is taken before the keys are updated with the plain byte; DecryptByte
    /// updates them with the recovered plain byte, so both directions stay in step.
    /// </summary>
    internal byte EncryptByte(byte plainByte)
    {
        byte keyByte = DecryptRandomByte();
        UpdateKeys((char)plainByte);
        plainByte = (byte)(plainByte ^ keyByte);

        return plainByte;
    }

    internal void EncryptBuffer(byte[] buffer, int offset, int count)
    {
        for (int i = 0; i < count; i++)
        {
            buffer[offset + i] = EncryptByte(buffer[offset + i]);
        }
    }

    /// <summary>
    /// Reseeds the keys, then encrypts ten random bytes and the two high bytes of crc32 into
    /// buffer, which needs at least 12 bytes; the key state then carries on into Write.
    /// </summary>
    internal void WriteHeader(long crc32, byte[] buffer)
    {
        InitKeys();
        byte[] rndBytes = new byte[4];
        using (RandomNumberGenerator rnd = RandomNumberGenerator.Create())
        {
            for (int i = 0; i < EncryptionHeaderSize - 2; i++)
            {
                rnd.GetBytes(rndBytes);
                int r = BitConverter.ToInt32(rndBytes, 0) & int.MaxValue;
                // Takes the bits above the low six, falling back to the low byte when those give
                // 0.
                byte c = (byte)(r >> 6);
                if (c == 0) c = (byte)r;

                buffer[i] = EncryptByte(c);
            }
        }

        byte curByte = (byte)((crc32 >> 16) & 0xFF);
        buffer[10] = EncryptByte(curByte);

        curByte = (byte)((crc32 >> 24) & 0xFF);
        buffer[11] = EncryptByte(curByte);
    }

    // Internals-----------------------------------------
    private void InitKeys()
    {
        // Fixed starting values, into which each password character is then mixed, so the same
        // password always gives the same state.
        _keys[0] = 0x12345678;
        _keys[1] = 0x23456789;
        _keys[2] = 0x34567890;

        for (int i = 0; i < _password.Length; ++i)
        {
            UpdateKeys(_password[i]);
        }
    }

    /// <summary>
    /// Key 0 takes a CRC step over the byte, key 1 adds key 0's low byte and then a multiply-add,
    /// and key 2 takes a CRC step over key 1's top byte.
    /// </summary>
    private void UpdateKeys(char b)
    {
        _keys[0] = CRC32(_keys[0], b);

        _keys[1] += _keys[0] & 0xff;
        _keys[1] = _keys[1] * 134775813u + 1;
        b = (char)(_keys[1] >> 24);

        _keys[2] = CRC32(_keys[2], b);
    }

    private static uint CRC32(uint old_crc, char b)
    {
        return Crc32.crc_32_tab[(old_crc ^ b) & 0xff] ^ (old_crc >> 8);
    }

    /// <summary>
    /// Decrypts all 12 header bytes to advance the keys but compares only the last one: against the
    /// CRC's top byte, or with a data descriptor against the high byte of ModTime.
    /// </summary>
    private bool ValidateDecryptHeader()
    {
        byte checkByte = 0;
        byte[] buffer = new byte[EncryptionHeaderSize];

        _baseStream.Read(buffer, 0, EncryptionHeaderSize);
        for (int i = 0; i < EncryptionHeaderSize; i++)
        {
            checkByte = DecryptByte(buffer[i]);
        }

        if (!_entry.IsDataDescriptor)
        { // we have CRC32 from the header
            return ((_entry.Crc >> 24) & 0xFF) == checkByte;
        }
        else
        { // no CRC32 in the header, we use DOS Time as validation.
            return ((_entry.ModTime & 0xFF00) >> 8) == checkByte;
        }
    }

    /// <summary>
    /// Keystream byte derived from the low 16 bits of key 2.
    /// </summary>
    private byte DecryptRandomByte()
    {
        uint temp = (_keys[2] & 0xFFFF) | 2;
        return (byte)((temp * (temp ^ 1)) >> 8);
    }

    private byte DecryptByte(byte cipherByte)
    {
        cipherByte = (byte)(cipherByte ^ DecryptRandomByte());
        UpdateKeys((char)cipherByte);

        return cipherByte;
    }
}
