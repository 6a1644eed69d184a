/*
 * Wraps a MemoryStream to read and write fixed-size numbers, 4-byte booleans, single bytes and
 * fixed-width text fields at the current Position, and to load or save whole files. Numbers go
 * through BitConverter in the host byte order. Every typed read shares one 8-byte scratch array,
 * so one instance must not be read from two threads at once. Text fields always take exactly the
 * requested width, which keeps record layouts at fixed offsets. Position, length and buffer calls
 * pass straight to the inner stream, which is null once Dispose has run.
 */
using System;
using System.IO;

namespace JalbeRix
{
    public class MiMemStream : IDisposable
    {
        private MemoryStream _Stream;
        public MemoryStream Stream
        {
            get
            {
                return _Stream;
            }
        }
        private bool _Disposed;
        /// <summary>
        /// Scratch space for typed reads; 8 bytes fits the widest value read here (Int64, UInt64,
        /// double), and each read decodes from index 0.
        /// </summary>
        private byte[] _NumberReadBuffer;
        public MiMemStream()
        {
            Init();
            _Stream = new MemoryStream();
        }

        public MiMemStream(int capacity)
        {
            Init();
            _Stream = new MemoryStream(capacity);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Guarded by _Disposed, so a second call does nothing; afterwards _Stream is null and any
        /// member that touches it throws NullReferenceException.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_Disposed)
                return;
            if (disposing && _Stream != null)
            {
                _Stream.Dispose();
                _Stream = null;
            }
            _Disposed = true;
        }

        public long Position
        {
            get { return _Stream.Position; }
            set { _Stream.Position = value; }
        }
        public long Length { get { return _Stream.Length; } }

        public void SetLength(long len)
        {
            _Stream.SetLength(len);
        }

        public void ResetLength(long len)
        {
            _Stream.Position = 0;
            _Stream.SetLength(len);
        }

        /// <summary>
        /// Returns the inner array itself, not a copy; it can be longer than Length, so callers
        /// such as SaveFile and Reset bound their use by Length.
        /// </summary>
        public byte[] GetBuffer()
        {
            return _Stream.GetBuffer();
        }
        public int Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            return _Stream.Read(buffer, offset, count);
        }
        public void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            _Stream.Write(buffer, offset, count);
        }
        public void WriteByte(byte value)
        {
            _Stream.WriteByte(value);
        }
        public int ReadByte()
        {
            return _Stream.ReadByte();
        }

        /// <summary>
        /// MemoryStream.WriteTo copies the whole content, from offset 0 to Length, whatever this
        /// stream's Position is, into the target at the target's current position.
        /// </summary>
        public void WriteTo(MiMemStream stream)
        {
            _Stream.WriteTo(stream.Stream);
        }

        private void Init()
        {
            _NumberReadBuffer = new byte[8];
            _Disposed = false;
        }

        /// <summary>
        /// Appends at the current Position rather than replacing content. A path that exists on
        /// disk is read directly; any other path goes to UnityEngine.WWW, and the call blocks the
        /// calling thread until that request finishes. Returns false only when the request reports
        /// an error; the request is disposed on every path.
        /// </summary>
        public bool LoadFile(string filefullname)
        {
            Debug.Log(filefullname);
			if(File.Exists(filefullname))
			{
				byte[] data = File.ReadAllBytes(filefullname);
				_Stream.Write(data, 0, data.Length);
			}
			else
			{
				UnityEngine.WWW www = new UnityEngine.WWW(filefullname);
				while (!www.isDone);
				try
				{
					if (!string.IsNullOrEmpty(www.error))
						return false;
					_Stream.Write(www.bytes, 0, www.bytes.Length);
				}	
				catch(Exception ex)
				{
					throw ex;		
				}			
				finally
				{
					www.Dispose();
				}
			}
			return true;
		}
        /// <summary>
        /// FileMode.Create creates or truncates the file, and the bytes written are the whole
        /// content from offset 0 to Length, independent of Position.
        /// </summary>
        public bool SaveFile(string filefullname)
        {
            FileStream fs = new FileStream(filefullname, FileMode.Create);
            fs.Write(_Stream.GetBuffer(), 0, (int)_Stream.Length);
            fs.Close();
            return true;
        }
        /// <summary>
        /// Rewinding first makes the copy land at offset 0, and SetLength trims longer old content:
        /// with 50 bytes here and 20 in the source, the result is those 20 bytes with Position back
        /// at 0, ready to read.
        /// </summary>
        public void Reset(MiMemStream stream)
        {
            Position = 0;
            SetLength(stream.Length);
            Write(stream.GetBuffer(), 0, (int)stream.Length);
            Position = 0;
        }

        /// <summary>
        /// Each typed read copies sizeof(T) bytes from Position into the scratch array and decodes
        /// them there; each typed write uses BitConverter.GetBytes, which yields the same sizeof(T)
        /// bytes, so reads and writes pair up.
        /// </summary>
        public Int16 ReadShort()
        {
            Read(_NumberReadBuffer, 0, sizeof(Int16));
            return BitConverter.ToInt16(_NumberReadBuffer, 0);
        }
        public void WriteShort(Int16 value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            Write(tmp, 0, tmp.Length);
        }
        public UInt16 ReadUShort()
        {
            Read(_NumberReadBuffer, 0, sizeof(UInt16));
            return BitConverter.ToUInt16(_NumberReadBuffer, 0);
        }
        public void WriteUShort(UInt16 value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            Write(tmp, 0, tmp.Length);
        }
        public Int32 ReadInt32()
        {
            Read(_NumberReadBuffer, 0, sizeof(Int32));
            return BitConverter.ToInt32(_NumberReadBuffer, 0);
        }
        public void WriteInt32(Int32 value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            Write(tmp, 0, tmp.Length);
        }
        public UInt32 ReadUInt32()
        {
            Read(_NumberReadBuffer, 0, sizeof(UInt32));
            return BitConverter.ToUInt32(_NumberReadBuffer, 0);
        }
        public void WriteUInt32(UInt32 value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            Write(tmp, 0, tmp.Length);
        }
        public Int64 ReadInt64()
        {
            Read(_NumberReadBuffer, 0, sizeof(Int64));
            return BitConverter.ToInt64(_NumberReadBuffer, 0);
        }
        public void WriteInt64(Int64 value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            Write(tmp, 0, tmp.Length);
        }
        public UInt64 ReadUInt64()
        {
            Read(_NumberReadBuffer, 0, sizeof(UInt64));
            return BitConverter.ToUInt64(_NumberReadBuffer, 0);
        }
        public void WriteUInt64(UInt64 value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            Write(tmp, 0, tmp.Length);
        }
        public float ReadFloat()
        {
            Read(_NumberReadBuffer, 0, sizeof(float));
            return BitConverter.ToSingle(_NumberReadBuffer, 0);
        }
        public void WriteFloat(float value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            Write(tmp, 0, tmp.Length);
        }
        public double ReadDouble()
        {
            Read(_NumberReadBuffer, 0, sizeof(double));
            return BitConverter.ToDouble(_NumberReadBuffer, 0);
        }
        public void WriteDouble(double value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            Write(tmp, 0, tmp.Length);
        }
        /// <summary>
        /// Stored as a 4-byte Int32: writing gives 1 or 0, and any nonzero value reads back as
        /// true.
        /// </summary>
        public bool ReadBool()
        {
            int iV = ReadInt32();
            return iV == 0 ? false : true;
        }
        public void WriteBool(bool value)
        {
            WriteInt32(value ? 1 : 0);
        }
        /// <summary>
        /// ReadByte returns -1 at end of stream; this cast turns that into 255, and the one in
        /// ReadChar into -1.
        /// </summary>
        public byte ReadUChar()
        {
            return (byte)ReadByte();
        }
        public void WriteUChar(byte value)
        {
            WriteByte(value);
        }
        public sbyte ReadChar()
        {
            return (sbyte)ReadByte();
        }
        public void WriteChar(sbyte value)
        {
            WriteByte((byte)value);
        }
        public char ReadSTChar()
        {
            Read(_NumberReadBuffer, 0, sizeof(Int16));
            return BitConverter.ToChar(_NumberReadBuffer, 0);
        }
        public void WriteSTChar(char value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            Write(tmp, 0, tmp.Length);
        }
        /// <summary>
        /// Reads len UTF-16 little-endian code units (len * 2 bytes), keeping padding: a field
        /// written as "ab" with len 4 reads back as "ab" plus two '\0' characters.
        /// </summary>
        public string ReadSTChars(int len)
        {
            byte[] _buffer = new byte[len * 2];
            Read(_buffer, 0, _buffer.Length);
            return System.Text.Encoding.Unicode.GetString(_buffer);
        }
        /// <summary>
        /// Always writes exactly len * 2 bytes: shorter text is zero-padded and longer text is cut.
        /// "ab" with len 4 gives 61 00 62 00 and then four zero bytes; a 40-character string with
        /// len 32 keeps its first 64 bytes. A len of 0 or less writes nothing.
        /// </summary>
        public void WriteSTChars(string value, int len)
        {
            if (len <= 0)
                return;
            byte[] _buffer = new byte[len * 2];
            byte[] _value = System.Text.Encoding.Unicode.GetBytes(value);
            Buffer.BlockCopy(_value, 0, _buffer, 0, Math.Min(_buffer.Length, _value.Length));
            Write(_buffer, 0, _buffer.Length);
        }
        /// <summary>
        /// UTF-8 counterpart of ReadSTChars: len counts bytes, not characters, and zero padding
        /// stays in the result.
        /// </summary>
        public string ReadSChars(int len)
        {
            byte[] _buffer = new byte[len];
            Read(_buffer, 0, _buffer.Length);
            return System.Text.Encoding.UTF8.GetString(_buffer);
        }
        /// <summary>
        /// Writes exactly len bytes of UTF-8, zero-padded or cut at len bytes; a cut can fall
        /// inside a multi-byte character.
        /// </summary>
        public void WriteSChars(string value, int len)
        {
            if (len <= 0)
                return;
            byte[] _buffer = new byte[len];
            byte[] _value = System.Text.Encoding.UTF8.GetBytes(value);
            Buffer.BlockCopy(_value, 0, _buffer, 0, Math.Min(_buffer.Length, _value.Length));
            Write(_buffer, 0, _buffer.Length);
        }
    }
}
