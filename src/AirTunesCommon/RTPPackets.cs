using System;

namespace AirTunesCommon
{
    internal class RTPHeader
    {
        public PayloadType type;
        public ushort seqNum;

        public byte[] serialize()
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }

        public static RTPHeader desserialize(byte[] bytes, int offset)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }

        public static PayloadType GetPayLoadType(byte[] packet)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }
    }

    internal class RTPTime
    {
        public uint timestamp;

        public byte[] serialize()
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }

        public static RTPTime deserialize(byte[] bytes, int offset)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }
    }

    internal class SyncPacket
    {
        public RTPHeader header;
        public RTPTime rtpTime;
        public NTPTime ntpTime;

        public static SyncPacket desserialize(byte[] bytes)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }
    }

    internal class TimingPacket
    {
        public RTPHeader header;
        public NTPTime referenceTime;
        public NTPTime recievedTime;
        public NTPTime sendTime;

        public byte[] serialize()
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }

        public static TimingPacket desserialize(byte[] bytes)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }
    }

    internal class ResendPacket
    {
        public RTPHeader header = new RTPHeader();
        public ushort missedSeqNumber;
        public ushort count;

        public byte[] serialize()
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }

        public static ResendPacket desserialize(byte[] bytes)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }
    }

    internal class ResendPacketResponse
    {
        public byte[] AudioPacket;

        public static ResendPacketResponse desserialize(byte[] bytes)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }
    }
}
