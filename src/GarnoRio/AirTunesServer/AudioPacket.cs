/*
 * Holds one received audio packet and turns it into PCM on demand. DecryptedPacket keeps the
 * header bytes as they are and AES-CBC-decrypts the payload in whole 16-byte blocks, and
 * AudioBytes decodes that result with the ALAC codec. Each result is cached under its own lock
 * until Clean clears it. AudioBytes holds its own lock while it reads DecryptedPacket, which takes
 * the second lock.
 */
using AirTunesCommon;
using AirTunesCommon.Crypto;
using System;
using System.Security.Cryptography;

namespace GarnoRio.AirTunesServer
{
    internal class AudioPacket : IDisposable
    {
        public byte[] Packet;
        public uint? RTPTimeStamp = null;
        /// <summary>
        /// Bytes at the start of every packet that are neither decrypted nor passed to the decoder.
        /// </summary>
        public static int HeaderOffset = 12;
        private CryptoInfo Crypto_Info = null;

        public DateTime? ResendRequestTime = null;

        byte[] _decryptedPacket = null; 
        Object decryptedPacketLock = new Object();

        byte[] _audioBytes = null;
        Object audioBytesLock = new Object();

        public AudioPacket(CryptoInfo a_cryptoInfo)
        {
            Crypto_Info = a_cryptoInfo;   
            Clean();
        }


        public byte[] DecryptedPacket
        {
            get
            {
                lock (decryptedPacketLock)
                {
                    if (disposing)
                    {
                        return null;
                    }
                    if (this.Packet == null)
                    {
                        return null;
                    }
                    // With no key or IV, the raw packet is returned as the decrypted form.
                    if (Crypto_Info == null || Crypto_Info.AES == null || Crypto_Info.IV == null)
                    {
                        return this.Packet;
                    }
                    if (_decryptedPacket != null)
                    {
                        return _decryptedPacket;
                    }
                    byte[] decryptedPacket = new byte[this.Packet.Length];
                    Buffer.BlockCopy(Packet, 0, decryptedPacket, 0, AudioPacket.HeaderOffset);
                    AesCryptoServiceProvider aesProvider = new AesCryptoServiceProvider();
                    aesProvider.Key = Crypto_Info.AES;
                    aesProvider.IV = Crypto_Info.IV;
                    aesProvider.Mode = CipherMode.CBC;
                    // No padding is used, so trailing bytes that don't fill a block are copied
                    // unencrypted below. Example: for a 100-byte packet, bytes 12 to 91 are
                    // decrypted as five blocks and bytes 92 to 99 are copied.
                    aesProvider.Padding = PaddingMode.None;
                    var decryptor = aesProvider.CreateDecryptor(aesProvider.Key, aesProvider.IV);
                    int i = HeaderOffset;
                    for (; i + 16 <= Packet.Length; i = i + 16)
                    {
                        // All blocks go through one decryptor, so CBC chaining carries from each
                        // block to the next.
                        decryptor.TransformBlock(Packet, i, 16, decryptedPacket, i);
                    }
                    Buffer.BlockCopy(Packet, i, decryptedPacket, i, this.Packet.Length - i);
                    decryptor.Dispose();
                    aesProvider.Dispose();

                    _decryptedPacket = decryptedPacket;
                    return decryptedPacket;
                }
            }
        }

        public byte[] AudioBytes
        {
            get
            {
                lock (audioBytesLock)
                {
                    if (disposing)
                    {
                        return null;
                    }
                    if (this.Packet == null)
                    {
                        return null;
                    }
                    if (_audioBytes != null)
                    {
                        return _audioBytes;
                    }
                    byte[] decryptedPacket = this.DecryptedPacket;
                    // Decodes only the payload after the header.
                    _audioBytes = AlacCodec.AlacToPCM(decryptedPacket, AudioPacket.HeaderOffset, decryptedPacket.Length - AudioPacket.HeaderOffset);
                    return _audioBytes;
                }
                   
            }
        }

      
        /// <summary>
        /// Clears the packet, timestamp and both caches so the slot reads as not received.
        /// </summary>
        public void Clean()
        {

            RTPTimeStamp = null;
            Packet = null;
            _audioBytes = null;
            _decryptedPacket = null;
            ResendRequestTime = null;
           
        }


        bool disposing = false;
        /// <summary>
        /// After this, both getters return null.
        /// </summary>
        public void Dispose()
        {
            if (disposing) return;
            disposing = true;
           
            Clean();
            Crypto_Info = null;
        }


    }
}
