// Stand-in for PurrNet's bit packer (not PurrNet's code): a growable bit buffer with a read/write
// position in bits.
using System;

namespace PurrNet.Packing
{
    public sealed class BitPacker
    {
        private byte[] _buffer;
        private int _position;
        private int _length;

        public BitPacker(int capacityBytes = 64)
        {
            _buffer = new byte[Math.Max(8, capacityBytes)];
        }

        /// <summary>A packer over received bytes, positioned at the start.</summary>
        public BitPacker(byte[] data, int lengthInBits)
        {
            _buffer = new byte[Math.Max(8, data.Length)];
            Array.Copy(data, _buffer, data.Length);
            _length = Math.Min(lengthInBits, data.Length * 8);
        }

        public int positionInBits => _position;
        public int lengthInBits => _length;

        public void SetBitPosition(int bits)
        {
            if (bits < 0 || bits > _length) throw new ArgumentOutOfRangeException(nameof(bits));
            _position = bits;
        }

        /// <summary>The written bits as bytes (the last byte padded with zeros).</summary>
        public byte[] ToByteArray()
        {
            var b = new byte[(_length + 7) / 8];
            Array.Copy(_buffer, b, b.Length);
            return b;
        }

        public void WriteBits(ulong value, int bits)
        {
            if (bits < 0 || bits > 64) throw new ArgumentOutOfRangeException(nameof(bits));
            Ensure(_position + bits);
            for (int i = 0; i < bits; i++)
            {
                int byteIndex = _position >> 3;
                int bit = _position & 7;
                if (((value >> i) & 1UL) != 0) _buffer[byteIndex] |= (byte)(1 << bit);
                else _buffer[byteIndex] &= (byte)~(1 << bit);
                _position++;
            }
            if (_position > _length) _length = _position;
        }

        public ulong ReadBits(int bits)
        {
            if (bits < 0 || bits > 64) throw new ArgumentOutOfRangeException(nameof(bits));
            if (_position + bits > _length) throw new IndexOutOfRangeException("Read past the end of the packed data.");
            ulong value = 0;
            for (int i = 0; i < bits; i++)
            {
                int byteIndex = _position >> 3;
                int bit = _position & 7;
                if ((_buffer[byteIndex] & (1 << bit)) != 0) value |= 1UL << i;
                _position++;
            }
            return value;
        }

        public void WriteBytes(byte[] data)
        {
            if ((_position & 7) == 0)
            {
                Ensure(_position + data.Length * 8);
                Array.Copy(data, 0, _buffer, _position >> 3, data.Length);
                _position += data.Length * 8;
                if (_position > _length) _length = _position;
                return;
            }
            foreach (byte b in data) WriteBits(b, 8);
        }

        public byte[] ReadBytes(int count)
        {
            if (count < 0 || _position + count * 8 > _length) throw new IndexOutOfRangeException("Read past the end of the packed data.");
            var data = new byte[count];
            if ((_position & 7) == 0)
            {
                Array.Copy(_buffer, _position >> 3, data, 0, count);
                _position += count * 8;
                return data;
            }
            for (int i = 0; i < count; i++) data[i] = (byte)ReadBits(8);
            return data;
        }

        private void Ensure(int bits)
        {
            int bytes = (bits + 7) / 8;
            if (bytes <= _buffer.Length) return;
            var n = new byte[Math.Max(bytes, _buffer.Length * 2)];
            Array.Copy(_buffer, n, _buffer.Length);
            _buffer = n;
        }
    }
}
