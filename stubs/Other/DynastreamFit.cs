// Stand-in for the Dynastream FIT SDK (Dynastream.Fit): a replacement encoder that writes real
// FIT files (protocol 2.0 header, definition and data messages, CRC-16) for the file_id, event,
// record and session messages, using the global message and field numbers of the public FIT profile.
using System;
using System.Collections.Generic;
using System.IO;

namespace Dynastream.Fit
{
    public enum ProtocolVersion
    {
        V20
    }

    public enum File : byte
    {
        Activity = 4
    }

    public enum Event : byte
    {
        Timer = 0,
        Session = 8
    }

    public enum EventType : byte
    {
        Start = 0,
        Stop = 1,
        StopAll = 4
    }

    public enum TimerTrigger : byte
    {
        Manual = 0
    }

    public enum ActivityType : byte
    {
        Running = 1
    }

    public enum Sport : byte
    {
        Running = 1
    }

    public enum SessionTrigger : byte
    {
        ActivityEnd = 0
    }

    // FIT date_time: seconds since 1989-12-31T00:00:00Z.
    public class DateTime
    {
        private static readonly System.DateTime Epoch = new System.DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);
        internal readonly uint Seconds;

        public DateTime(System.DateTime value)
        {
            System.DateTime utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            double seconds = Math.Floor((utc - Epoch).TotalSeconds);
            Seconds = seconds < 0 ? 0 : seconds >= uint.MaxValue ? uint.MaxValue - 1 : (uint)seconds;
        }
    }

    internal class Field
    {
        internal byte Number;
        internal byte Size;
        internal byte BaseType;
        internal ulong Raw;
    }

    public abstract class Mesg
    {
        internal const byte EnumType = 0x00;
        internal const byte UInt8 = 0x02;
        internal const byte UInt16 = 0x84;
        internal const byte SInt32 = 0x85;
        internal const byte UInt32 = 0x86;
        internal const byte UInt32Z = 0x8C;

        internal readonly ushort Number;
        internal readonly List<Field> Fields = new List<Field>();

        internal Mesg(ushort number)
        {
            Number = number;
        }

        internal void Set(byte number, byte baseType, ulong raw)
        {
            Fields.RemoveAll(f => f.Number == number);
            Field field = new Field();
            field.Number = number;
            field.BaseType = baseType;
            field.Size = (byte)(baseType == UInt16 ? 2 : baseType == SInt32 || baseType == UInt32 || baseType == UInt32Z ? 4 : 1);
            field.Raw = raw;
            Fields.Add(field);
            // Canonical order (timestamp first, then by field number) so equal shapes share a definition.
            Fields.Sort((a, b) => Key(a).CompareTo(Key(b)));
        }

        // Stores (value + offset) * scale, or the base type's invalid value when it does not fit.
        internal void SetScaled(byte number, byte baseType, double value, double scale, double offset)
        {
            ulong max = baseType == UInt16 ? 0xFFFFUL : 0xFFFFFFFFUL;
            double raw = Math.Round((value + offset) * scale);
            Set(number, baseType, raw >= 0 && raw < max ? (ulong)raw : max);
        }

        private static int Key(Field field)
        {
            return field.Number == 253 ? -1 : field.Number;
        }
    }

    public class FileIdMesg : Mesg
    {
        public FileIdMesg() : base(0)
        {
        }

        public void SetType(File value)
        {
            Set(0, EnumType, (byte)value);
        }

        public void SetManufacturer(ushort value)
        {
            Set(1, UInt16, value);
        }

        public void SetProduct(ushort value)
        {
            Set(2, UInt16, value);
        }

        public void SetSerialNumber(uint value)
        {
            Set(3, UInt32Z, value);
        }

        public void SetTimeCreated(DateTime value)
        {
            Set(4, UInt32, value.Seconds);
        }
    }

    public class EventMesg : Mesg
    {
        public EventMesg() : base(21)
        {
        }

        public void SetTimestamp(DateTime value)
        {
            Set(253, UInt32, value.Seconds);
        }

        public void SetEvent(Event value)
        {
            Set(0, EnumType, (byte)value);
        }

        public void SetEventType(EventType value)
        {
            Set(1, EnumType, (byte)value);
        }

        // timer_trigger is a sub-field of the uint32 "data" field (3), so it is written as uint32.
        public void SetTimerTrigger(byte value)
        {
            Set(3, UInt32, value);
        }

        public void SetEventGroup(byte value)
        {
            Set(4, UInt8, value);
        }
    }

    public class RecordMesg : Mesg
    {
        public RecordMesg() : base(20)
        {
        }

        public void SetTimestamp(DateTime value)
        {
            Set(253, UInt32, value.Seconds);
        }

        public void SetPositionLat(int value)
        {
            Set(0, SInt32, (uint)value);
        }

        public void SetPositionLong(int value)
        {
            Set(1, SInt32, (uint)value);
        }

        public void SetAltitude(float value)
        {
            SetScaled(2, UInt16, value, 5, 500);
        }

        public void SetHeartRate(byte value)
        {
            Set(3, UInt8, value);
        }

        public void SetDistance(float value)
        {
            SetScaled(5, UInt32, value, 100, 0);
        }

        public void SetSpeed(float value)
        {
            SetScaled(6, UInt16, value, 1000, 0);
        }

        public void SetActivityType(ActivityType value)
        {
            Set(42, EnumType, (byte)value);
        }
    }

    public class SessionMesg : Mesg
    {
        public SessionMesg() : base(18)
        {
        }

        public void SetTimestamp(DateTime value)
        {
            Set(253, UInt32, value.Seconds);
        }

        public void SetEvent(Event value)
        {
            Set(0, EnumType, (byte)value);
        }

        public void SetStartTime(DateTime value)
        {
            Set(2, UInt32, value.Seconds);
        }

        public void SetSport(Sport value)
        {
            Set(5, EnumType, (byte)value);
        }

        public void SetTotalElapsedTime(float value)
        {
            SetScaled(7, UInt32, value, 1000, 0);
        }

        public void SetTotalDistance(float value)
        {
            SetScaled(9, UInt32, value, 100, 0);
        }

        public void SetTrigger(SessionTrigger value)
        {
            Set(28, EnumType, (byte)value);
        }
    }

    // Buffers the messages and, on Close, writes header, data and file CRC to the opened stream.
    public class Encode
    {
        private const ushort ProfileVersion = 2100;
        private static readonly ushort[] CrcTable =
        {
            0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00, 0x2800, 0xE401,
            0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400
        };
        private readonly byte protocol;
        private readonly string[] localShapes = new string[16];
        private int nextLocal;
        private Stream output;
        private MemoryStream data;

        /// <summary>
        /// The version argument is ignored and the header always gets protocol byte 0x20, which
        /// matches V20, the only value this enum has.
        /// </summary>
        public Encode(ProtocolVersion version)
        {
            protocol = 0x20;
        }

        public void Open(Stream stream)
        {
            output = stream;
            data = new MemoryStream();
            Array.Clear(localShapes, 0, localShapes.Length);
            nextLocal = 0;
        }

        public void Write(IEnumerable<Mesg> mesgs)
        {
            foreach (Mesg mesg in mesgs)
            {
                Write(mesg);
            }
        }

        public void Write(Mesg mesg)
        {
            string shape = mesg.Number.ToString();
            foreach (Field field in mesg.Fields)
            {
                shape += "," + field.Number + ":" + field.BaseType;
            }
            int local = Array.IndexOf(localShapes, shape);
            if (local < 0)
            {
                local = nextLocal;
                nextLocal = (nextLocal + 1) % localShapes.Length;
                localShapes[local] = shape;
                data.WriteByte((byte)(0x40 | local));
                data.WriteByte(0);
                data.WriteByte(0);
                WriteLittleEndian(data, mesg.Number, 2);
                data.WriteByte((byte)mesg.Fields.Count);
                foreach (Field field in mesg.Fields)
                {
                    data.WriteByte(field.Number);
                    data.WriteByte(field.Size);
                    data.WriteByte(field.BaseType);
                }
            }
            data.WriteByte((byte)local);
            foreach (Field field in mesg.Fields)
            {
                WriteLittleEndian(data, field.Raw, field.Size);
            }
        }

        /// <summary>
        /// Because data is buffered until here, the header's data size and both CRCs are computed
        /// in memory and the output stream is never seeked; the FIT SDK's Encode writes as it goes
        /// and seeks back to rewrite the header on Close, so it needs a seekable stream.
        /// </summary>
        public void Close()
        {
            MemoryStream file = new MemoryStream();
            file.WriteByte(14);
            file.WriteByte(protocol);
            WriteLittleEndian(file, ProfileVersion, 2);
            WriteLittleEndian(file, (ulong)data.Length, 4);
            file.Write(new byte[] { (byte)'.', (byte)'F', (byte)'I', (byte)'T' }, 0, 4);
            WriteLittleEndian(file, Crc(file.ToArray()), 2);
            data.WriteTo(file);
            WriteLittleEndian(file, Crc(file.ToArray()), 2);
            file.WriteTo(output);
            output.Flush();
        }

        private static void WriteLittleEndian(Stream stream, ulong value, int size)
        {
            for (int i = 0; i < size; i++)
            {
                stream.WriteByte((byte)(value >> (8 * i)));
            }
        }

        private static ushort Crc(byte[] bytes)
        {
            ushort crc = 0;
            foreach (byte b in bytes)
            {
                crc = (ushort)(((crc >> 4) & 0x0FFF) ^ CrcTable[crc & 0xF] ^ CrcTable[b & 0xF]);
                crc = (ushort)(((crc >> 4) & 0x0FFF) ^ CrcTable[crc & 0xF] ^ CrcTable[(b >> 4) & 0xF]);
            }
            return crc;
        }
    }
}
