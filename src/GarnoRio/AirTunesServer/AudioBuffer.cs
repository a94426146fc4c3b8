/*
 * Holds incoming RTP audio packets in a 65536-slot table indexed by sequence number and serves
 * decoded PCM by RTP time. AddRawPacketToBuffer parses each raw packet's metadata and stores it in
 * the slot for its sequence number. It then widens the head/tail window using wrap-aware
 * comparison and calls the manage callback. Read walks that window through SeqNumForRTPTime to
 * find the packet covering a requested RTP time and copies its PCM, crossing packet boundaries as
 * needed. Adding and reading both lock the instance, and a reset gives every slot a fresh
 * AudioPacket and empties the window.
 */
using AirTunesCommon;
using System;
using System.Text;
using System.Diagnostics;
using AirTunesCommon.Crypto;

namespace GarnoRio.AirTunesServer
{
    internal class AudioBuffer : IDisposable, IAirTunesBuffer
    {

        /// <summary>
        /// Target buffered length in seconds; the constructor turns it into a packet count at 44100
        /// samples per second.
        /// </summary>
        const int bufferDuration = 7; //Secs
      
        /// <summary>
        /// One slot per possible 16-bit sequence number, so a sequence number is its own index and
        /// lookups need no wrap arithmetic.
        /// </summary>
        public AudioPacket[] audioPacketBuffer;

        public int SamplesPerPacket { get; private set; }

        /// <summary>
        /// Four bytes of PCM per sample, so 352 samples per packet give 1408 bytes.
        /// </summary>
        public int PCMBytesPerPacket { get { return SamplesPerPacket * 4; } }
        public ushort PacketsBuffered
        {
            get
            {
                if (head.HasValue == false || tail.HasValue==false)
                {
                    return 0;
                }
                // Counts slots from head to tail inclusive, including empty ones. The ushort cast
                // wraps the difference: head 65534 and tail 1 give (1 - 65534) + 1 = -65532, which
                // casts to 4 (65534, 65535, 0, 1).
                return (ushort)((tail - head) + 1);
            }
        }

        /// <summary>
        /// Sequence numbers of the earliest and latest stored packets; both null means the buffer
        /// is empty.
        /// </summary>
        public ushort? head = null;
        public ushort? tail = null;

        /// <summary>
        /// Silence returned by Read for a slot whose audio is null; sized to one packet's PCM.
        /// </summary>
        byte[] emptyPacket = null;
        int maxPacketsToBuffer;
        CryptoInfo cryptoInfo = null;
        /// <summary>
        /// Invoked under the lock after a packet is stored into a buffer that already held data.
        /// </summary>
        private Action manage = null;
        bool disposing = false;
         
        public AudioBuffer(int a_SamplesPerPacket,CryptoInfo a_cryptoInfo,Action a_manage   )
        {
            this.SamplesPerPacket = a_SamplesPerPacket;

            // Checked before it is used as a divisor when computing maxPacketsToBuffer.
            if (SamplesPerPacket == 0)
            {
                Trace.TraceError("AudioBuffer: SamplesPerPacket cannot be null.");
                throw new Exception();
            }
            if (a_manage == null)
            {
                Trace.TraceError("AudioBuffer: a_manage cannot be null.");
                Trace.Flush();
                throw new Exception();
            }
            manage = a_manage;
            emptyPacket = new byte[PCMBytesPerPacket];
            for (int i=0;i<emptyPacket.Length;i++)
            {
                emptyPacket[i] = 0;
            }
            
            audioPacketBuffer = new AudioPacket[UInt16.MaxValue + 1];
            // AudioPacket hands back undecrypted bytes when AES or IV is missing, so requiring the
            // key material here means stored packets get decrypted.
            if (a_cryptoInfo == null || a_cryptoInfo.AES == null || a_cryptoInfo.IV == null || a_cryptoInfo.RSAAES_Str == null || a_cryptoInfo.IV_Str == null)
            {
                Trace.TraceError("Decryption Key is missing.");
                Trace.Flush();
                throw new Exception();
                
            }
            cryptoInfo = a_cryptoInfo;
            // Example: 7 * 44100 / 352 = 308700 / 352, which truncates to 876 packets.
            maxPacketsToBuffer = (ushort)(bufferDuration * 44100 / SamplesPerPacket);
            ResetBuffers();
        }

        /// <summary>
        /// Replaces all 65536 slots with new AudioPackets bound to the current key, discarding
        /// stored audio, and marks the window empty.
        /// </summary>
        public void ResetBuffers()
        {

            for (int i = 0; i <= UInt16.MaxValue; i++)
            {
                audioPacketBuffer[i] = new AudioPacket(cryptoInfo);
                head = null;
                tail = null;
            }
         
        }

        public void AddRawPacketToBuffer(byte[] rawPacket)
        {
            lock (this)
            {
               
                if (disposing)
                {
                    return;
                }
                
                if (rawPacket == null)
                {
                    return;
                }
                if (rawPacket.Length < AudioPacketMetadata.sizeOfMetadata)
                {
                    Trace.TraceError("Bad Packet: " + Encoding.UTF8.GetString(rawPacket));
                    return;
                }

                // A full buffer drops its whole backlog, not just the oldest packet, and the
                // incoming packet is dropped as well.
                if (PacketsBuffered >= maxPacketsToBuffer)
                {
                    Trace.Write("}");
                    ResetBuffers();
                    return;
                }
                
                // Metadata supplies the sequence number and the RTP timestamp of the packet's
                // first sample.
                AudioPacketMetadata audioMetadata = AudioPacketMetadata.deserialize(rawPacket);

				ushort seqNum = audioMetadata.header.seqNum;
                
                if (seqNum == UInt16.MaxValue)
                {
                    Trace.WriteLine("MAX");
                }
                // A slot that already holds data means a duplicate arrived; the first copy is
                // kept.
                if (audioPacketBuffer[seqNum].Packet != null)
                {
                    //dupepacket
                    Trace.Write("D");
                    return;
                }
              
                  
                audioPacketBuffer[seqNum].RTPTimeStamp = audioMetadata.RTPTimestamp.timestamp;
                audioPacketBuffer[seqNum].Packet = rawPacket;

                // The first packet into an empty buffer becomes both ends of the window.
                if (PacketsBuffered == 0)
                {
                    head = seqNum;
                    tail = seqNum;
                }
                else 
                {
                    // The window only grows. An earlier seqNum moves head back, a later one moves
                    // tail forward, and one in between fills a gap. Example: head 10, tail 20, seq
                    // 5 gives head 5 and 16 buffered.
                    if (IsArg1Greater(head.Value, seqNum))
                    {
                        head = seqNum;
                    }
                    else if (IsArg1Greater(seqNum, tail.Value))
                    {
                        tail = seqNum;
                    }
                    // One far-off seqNum can stretch the window past the limit. Example: head 10,
                    // tail 20, seq 2000 gives 1991 slots, and everything is reset.
                    if (PacketsBuffered > maxPacketsToBuffer)
                    {
                        Trace.TraceError("Buffer Reset");
                        ResetBuffers();
                    }

                    // Runs for every stored packet after the first, including one that just caused
                    // a reset.
                    manage.Invoke();
                }
            }
        }

        /// <summary>
        /// Writes numberOfBytes bytes of PCM at offset, starting at sample RTPTime. Returns 0
        /// without writing when disposing, when the buffer is empty, or when the count is not a
        /// positive multiple of 4. Otherwise it returns numberOfBytes, writing silence over the
        /// whole request when a needed sample lies in no buffered packet.
        /// </summary>
        public int Read(byte[] readTobuffer, int offset, uint RTPTime, int numberOfBytes)
        {
            lock (this)
            {
                if (disposing)
                {
                    return 0;
                }

                if (this.PacketsBuffered == 0)
                {
                    return 0;
                }
                if (numberOfBytes <= 0 || numberOfBytes % 4 != 0)
                {
                    return 0;
                }

                int tobecopied = 0;
                int tobecopied_bytes = numberOfBytes;
                while (tobecopied_bytes > 0)
                {
                    // Dividing the bytes already written by 4 gives a sample count, so each pass
                    // looks for the packet holding the next unwritten sample.
                    int seqNum = SeqNumForRTPTime(RTPTime + (uint)(tobecopied / 4));
                    if (seqNum < 0)
                    {
                        // Zeroes the whole request from offset, including bytes already copied
                        // from earlier packets.
                        for (int i = 0; i < numberOfBytes; i++)
                        {
                            readTobuffer[i + offset] = 0;
                        }
                        Trace.Write("(");
                        return numberOfBytes;
                    }
                    // Decryption and decoding happen on first access to AudioBytes and are then
                    // cached in the packet.
                    byte[] audioBytes = audioPacketBuffer[seqNum].AudioBytes;
                    if (audioBytes == null)
                    {
                        audioBytes = emptyPacket;
                    }

                    int thisPacketStartIndex = indexOfRTPTimeInPacket(audioPacketBuffer[seqNum], RTPTime + (uint)(tobecopied / 4));
                    if (thisPacketStartIndex < 0)
                    {
                        for (int i = 0; i < numberOfBytes; i++)
                        {
                            readTobuffer[i + offset] = 0;
                        }
                        return numberOfBytes;
                    }

                    int bytes_left_to_be_copied_in_packet = audioBytes.Length - thisPacketStartIndex;

                    // The rest of the request fits in this packet, so copy it and finish.
                    if (bytes_left_to_be_copied_in_packet >= tobecopied_bytes)
                    {
                        Buffer.BlockCopy(audioBytes, thisPacketStartIndex, readTobuffer, offset + tobecopied, tobecopied_bytes);
                        return numberOfBytes;
                    }
                    else
                    {
                        // Copies up to the packet's end, then loops to the packet holding the next
                        // sample. Example: 1408-byte packet, start index 1000 and 1408 bytes
                        // wanted gives 408 bytes copied and 1000 still to go.
                        Buffer.BlockCopy(audioBytes, thisPacketStartIndex, readTobuffer, offset + tobecopied, bytes_left_to_be_copied_in_packet);
                        tobecopied += bytes_left_to_be_copied_in_packet;
                        tobecopied_bytes = numberOfBytes - tobecopied;
                        if (tobecopied_bytes == 0)
                        {
                            return numberOfBytes;
                        }
                    }
                }
                return numberOfBytes;
            }
        }

        /// <summary>
        /// True when a_seqNum lies between head and tail inclusive under the wrap-aware ordering,
        /// so a window from 65530 to 5 contains 2.
        /// </summary>
        private bool IsSequenceNumWithinBufferRange(ushort a_seqNum)
        {
            if (PacketsBuffered == 0)
            {
                return false;
            }
           
            if (a_seqNum == head || a_seqNum == tail) 
            {
                return true;
            }
            else if (IsArg1Greater(head.Value, a_seqNum)) 
            {
                return false;
            }
            else if (IsArg1Greater(a_seqNum, tail.Value))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A missing packet is worth requesting only if it is inside the window, not yet received,
        /// and not behind the current RTP time. The lifted comparison is false for a null
        /// RTPTimeStamp, so a slot never received is not excluded by time.
        /// </summary>
        public bool IsPacketRequired(ushort a_seqNum, uint a_currentRTPTimeStamp)
        {
            if (IsSequenceNumWithinBufferRange(a_seqNum) == false)
            {
                return false;
            }
            if (audioPacketBuffer[a_seqNum].Packet != null) 
            { 
                return false; 
            }
            if (a_currentRTPTimeStamp > audioPacketBuffer[a_seqNum].RTPTimeStamp && audioPacketBuffer[a_seqNum].RTPTimeStamp != null)
            {
                return false;
            }
           
            return true;
        }

       

        /// <summary>
        /// Slot whose sample range covers a_RTPtime, or null when none does.
        /// </summary>
        private AudioPacket PacketForRTPTime(uint a_RTPtime)
        {
            int idx = SeqNumForRTPTime(a_RTPtime);
            if (idx < 0)
            {
                return null;
            }
            return audioPacketBuffer[idx];
        }

        /// <summary>
        /// Scans from head to tail and returns the first slot whose range RTPTimeStamp to
        /// RTPTimeStamp + SamplesPerPacket - 1 holds the time. Example: timestamp 1000 with 352
        /// samples covers 1000 to 1351. Empty slots have null timestamps and fail both comparisons.
        /// Returns -1 when the buffer is empty, when disposing, when no slot matches, or when any
        /// exception occurs.
        /// </summary>
        public int SeqNumForRTPTime(uint a_RTPtime)
        {
            try
            {
                if (PacketsBuffered == 0)
                {
                    return -1;
                }
                if (disposing)
                {
                    return -1;
                }
				// The increment wraps 65535 to 0, so a window spanning the wrap is walked in
				// order.
				ushort testingSeqNum = head.Value;
				// Checks every packet from head up to and including tail.
				do
				{
					if (((audioPacketBuffer[testingSeqNum].RTPTimeStamp + SamplesPerPacket) > a_RTPtime) && audioPacketBuffer[testingSeqNum].RTPTimeStamp <= a_RTPtime)
					{
						return testingSeqNum;
					}
				}
				while (testingSeqNum++ != tail);
              
                       
            }
            catch
            {
            }
          
            return -1;
        }


        /// <summary>
        /// Serial-number comparison: arg1 is greater when it is 1 to 32767 steps ahead of arg2
        /// around the 16-bit wrap. (100, 50) is greater directly. For (2, 65534) the difference is
        /// -65532, whose magnitude exceeds 32767, so 2 counts as greater.
        /// </summary>
        private static bool IsArg1Greater(ushort SeqNum1, ushort SeqNum2)
		{
			int difference = SeqNum1 - SeqNum2;
			if (difference == 0)
			{
				return false;
			}
			else if (difference > 0)
			{
				if (difference > Int16.MaxValue)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			else if (difference < 0)
            {
                if ((difference * -1) > Int16.MaxValue) 
                {
                    return true; 
                }
                else 
                { 
                    return false; 
                }
			}
			return false;
		}


        /// <summary>
        /// Same rule for 32-bit RTP times, using long so the subtraction cannot overflow. For (5,
        /// 4294967290) the difference is -4294967285, beyond Int32.MaxValue, so 5 counts as
        /// greater.
        /// </summary>
        public static bool IsArg1Greater(uint RTPNum1, uint RTPNum2)
        {
            long difference = (long)RTPNum1 - (long)RTPNum2;
            if (difference == 0)
            {
                return false;
            }
            else if (difference > 0)
            {
                if (difference > Int32.MaxValue)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else if (difference < 0)
            {
                if ((difference * -1) > Int32.MaxValue)
                {
                    return true; 
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

       /// <summary>
       /// Byte offset of rtpTime in the packet's PCM is the sample offset times 4, or -1 when the
       /// time falls outside the packet. Example: timestamp 1000 and rtpTime 1010 give 40.
       /// </summary>
       private int indexOfRTPTimeInPacket(AudioPacket packet, uint rtpTime)
        {
            if (disposing)
            {
                return -1;
            }
            long timeToAudioBytes = (long)rtpTime - (long)packet.RTPTimeStamp.Value;
            if (timeToAudioBytes < 0)
            {
                return -1;
            }
            if (timeToAudioBytes >= SamplesPerPacket)
            {
                return -1;
            }
            return (int)timeToAudioBytes * 4;
        }

       
        /// <summary>
        /// Decoded PCM for one slot, taken without the instance lock; null when disposing, after
        /// disposal, or when the slot holds no packet.
        /// </summary>
        public byte[] PCMDataForSeqNum(ushort a_SeqNum)
        {
            if (disposing)
            {
                return null;
            }

            if (audioPacketBuffer == null) return null;
            if(audioPacketBuffer[a_SeqNum]==null)
            {
               return null;
            }
          
            return audioPacketBuffer[a_SeqNum].AudioBytes;
        }
       

        /// <summary>
        /// Setting the flag makes add, read and lookups bail out; then, under the lock, every slot
        /// is disposed and the table is released.
        /// </summary>
        public void Dispose()
        {
            if (disposing)
            {
                return;
            }
            disposing = true;
            lock (this)
            {
                emptyPacket = null;
                cryptoInfo = null;
                if (audioPacketBuffer != null)
                {
                    for (int i = 0; i <= UInt16.MaxValue; i++)
                    {
                        audioPacketBuffer[i].Dispose();
                        audioPacketBuffer[i] = null;
                    }
                    audioPacketBuffer = null;
                }
            }


        }
    }
}
