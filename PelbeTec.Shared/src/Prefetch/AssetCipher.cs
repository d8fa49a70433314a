using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace PelbeTec.Shared.Prefetch;

/// <summary>
/// Cifrado por offset de los ficheros de prefetch: modo CTR "a medida" sobre
/// AES con nonce por-fichero. Cada bloque de 16 bytes de un fichero se
/// XORea con el AES-ECB del contador
///     [ nonce(8) | block_index(8, big-endian) ]
/// Mismo nonce → mismo keystream; se puede empezar en cualquier offset.
/// </summary>
public sealed class AssetCipher : IDisposable
{
    public const int NonceSize = 8;
    private const int BlockSize = 16;
    private const int BatchBlocks = 256; // 4 KiB de keystream por llamada a AES

    private readonly Aes _aes;
    private readonly ICryptoTransform _ecb;
    private readonly byte[] _nonce;
    /// <summary>
    /// Counter and keystream buffers are reused across refills, so one instance must not be shared
    /// between threads.
    /// </summary>
    private readonly byte[] _counters = new byte[BatchBlocks * BlockSize];
    private readonly byte[] _keystream = new byte[BatchBlocks * BlockSize];
    private int _ksPos;
    private int _ksLen;
    private long _offset;

    public AssetCipher(byte[] key, byte[] nonce, long startOffset = 0)
    {
        if (nonce.Length != NonceSize)
            throw new ArgumentException($"Nonce must be {NonceSize} bytes.", nameof(nonce));
        if (startOffset < 0)
            throw new ArgumentOutOfRangeException(nameof(startOffset));
        // The nonce array is kept by reference, so the caller must not modify it while this
        // instance is in use.
        _nonce = nonce;
        _offset = startOffset;
        _aes = Aes.Create();
        _aes.Key = key;
        _aes.Mode = CipherMode.ECB;
        _aes.Padding = PaddingMode.None;
        // ECB with no padding encrypts each 16-byte counter on its own, which is what turns AES
        // into a CTR keystream here.
        _ecb = _aes.CreateEncryptor();
    }

    /// <summary>Primeros 8 bytes del sha256_hex: el nonce por-fichero.</summary>
    public static byte[] NonceFor(string sha256Hex)
    {
        var sha = Convert.FromHexString(sha256Hex);
        var nonce = new byte[NonceSize];
        // Throws if the hex decodes to fewer than 8 bytes; invalid hex throws FormatException.
        Array.Copy(sha, nonce, NonceSize);
        return nonce;
    }

    /// <summary>
    /// XORea los bytes en sitio con el keystream CTR y avanza el offset: el
    /// cifrado es simétrico, la misma llamada cifra y descifra.
    /// </summary>
    public void Transform(Span<byte> data)
    {
        int pos = 0;
        while (pos < data.Length)
        {
            if (_ksPos >= _ksLen)
                Refill();
            // A chunk never crosses the end of the batch, so one refill covers at most 4096 bytes
            // of data.
            int n = Math.Min(_ksLen - _ksPos, data.Length - pos);
            Xor(data.Slice(pos, n), _keystream.AsSpan(_ksPos, n));
            pos += n;
            _ksPos += n;
            _offset += n;
        }
    }

    private void Refill()
    {
        long firstBlock = _offset / BlockSize;
        // Example: offset 20 gives block 1 and skip 4, so the first 4 keystream bytes of block 1
        // are discarded.
        int skip = (int)(_offset % BlockSize);
        for (int i = 0; i < BatchBlocks; i++)
            BuildCounter(firstBlock + i, i * BlockSize);
        // A single call encrypts all 256 counters; the buffer length is a whole number of blocks,
        // as ECB without padding requires.
        _ecb.TransformBlock(_counters, 0, _counters.Length, _keystream, 0);
        // Si el offset no está alineado a bloque, se salta el inicio del primero.
        _ksPos = skip;
        _ksLen = _keystream.Length;
    }

    private static void Xor(Span<byte> data, ReadOnlySpan<byte> key)
    {
        // Any unaligned tail shorter than 8 bytes is dropped by the cast and handled by the byte
        // loop below.
        var dataWords = MemoryMarshal.Cast<byte, ulong>(data);
        var keyWords = MemoryMarshal.Cast<byte, ulong>(key);
        for (int i = 0; i < dataWords.Length; i++)
            dataWords[i] ^= keyWords[i];
        for (int i = dataWords.Length * 8; i < data.Length; i++) // cola < 8 bytes
            data[i] ^= key[i];
    }

    private void BuildCounter(long block, int at)
    {
        Array.Copy(_nonce, 0, _counters, at, NonceSize);
        // The block index is written big-endian into the last 8 bytes. Example: block 1 puts 0x01
        // in the final byte.
        for (int i = 0; i < NonceSize; i++)
            _counters[at + BlockSize - 1 - i] = (byte)(block >> (8 * i));
    }

    public void Dispose()
    {
        _ecb.Dispose();
        _aes.Dispose();
    }
}
