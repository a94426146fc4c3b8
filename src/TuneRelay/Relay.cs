/*
 * Relays an AirTunes-style audio stream from a server's receive buffer to registered devices over
 * UDP. The constructor registers with the server and opens three sockets on OS-assigned ports. The
 * timing socket answers timing requests with the server clock's NTP time. The control socket
 * collects resend requests into per-device lists and forwards sync packets. A dedicated
 * high-priority thread walks a sequence number up to the buffer tail, sending each packet to
 * streaming devices and using idle time for resends. That thread also calls manage, which ends
 * buffering and flushes or restores devices by how far sending lags the tail; a shared
 * AutoResetEvent wakes it early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AirTunesCommon.Crypto;
using GarnoRio.AirTunesServer;
using AirTunesCommon;
using Renrilin;
using System.Threading.Tasks;

namespace TuneRelay
{


	class Relay : IDisposable, IRelay
	{
		/// <summary>
		/// Milliseconds between manage runs, also used as the idle wait while no buffer is
		/// available.
		/// </summary>
		const int manageInterval = 150;
	  
		Server _server;
		List<AirplayDevice> _registeredDevicesList;
		Thread audioChannelThread;
		Queue<ResendRequest> resendRequestQ=null;

		/// <summary>
		/// Non-null only while the server is streaming to a connected client with a stream
		/// receiver.
		/// </summary>
		public CryptoInfo CryptoInfo 
		{
		get
			{
			if  (isServerAvailableWithConnectedClient()) 
				{
				return _server.RTPStreamReceiver.CryptoInfo;
                }
				else
				{
				return null;
				}
			}        
		}

		/// <summary>
		/// Set by either receive callback on any packet and never cleared in this class.
		/// </summary>
		public bool UDPPacketsReceptionIsActive = false;

		/// <summary>
		/// When set, manage calls PingAll on it once more than 15 seconds have passed since the
		/// last ping.
		/// </summary>
		public Renrilin.DeviceController DeviceController = null;

		/// <summary>
		/// Serializes register and unregister; both take this lock first and deviceListLock second,
		/// keeping the lock order the same.
		/// </summary>
		object syncRegisterDevice = new object();

		/// <summary>
		/// Guards the list itself; readers take snapshots under it through deviceListCopy.
		/// </summary>
		object deviceListLock = new object();

		/// <summary>
		/// Set first in Dispose so the audio loop ends and receive callbacks return without
		/// re-arming.
		/// </summary>
		bool _disposing = false;

		UdpClient audioPortClient = null;
		bool stopChannelFlag = false;
		/// <summary>
		/// Buffer index of the last packet sent; null means the next source restarts at the buffer
		/// tail.
		/// </summary>
		ushort? currSeqNum = null;

		/// <summary>
		/// Signalled by control packets and BufferChanged so the audio thread leaves its 20 ms or
		/// 150 ms wait early.
		/// </summary>
		AutoResetEvent audioChannelThreadWaitHandle = new AutoResetEvent(false);

		UdpClient controlPortClient = null;

		object resendRequestQLock = new object();
		/// <summary>
		/// Stops a second sync pass from starting while one is still sending; checked both by the
		/// caller and inside sync.
		/// </summary>
		bool syncInProgress = false;
		ResendQComparer comparer = new ResendQComparer();
		/// <summary>
		/// Guards every ResendList change made by the control callback, the audio thread and
		/// manage.
		/// </summary>
		object resendListAccessLock = new object();

		/// <summary>
		/// Throttle stamps: manage runs every 150 ms, flush or unflush every 2 s, ping every 15 s.
		/// </summary>
		DateTime timeOfLastManagement = DateTime.Now;
		DateTime timeOfLastFlushOrUnflush = DateTime.Now;
		DateTime timeOfLastPing = DateTime.Now ; 

		UdpClient timingPortClient = null;


		/// <summary>
		/// Sockets and the audio thread start last, after the device list exists, because the
		/// thread reads the list at once. A null server is only logged; Buffer then stays null and
		/// the thread idles.
		/// </summary>
		public Relay(Server Server)
		{
		_server = Server;

		if  (_server != null) 
			{
			_server.RegisterRelay(this);
            }
		else
			{
			Trace.TraceError("Relay: Server is null");
			Trace.Flush();
            }		

		_registeredDevicesList = new List<AirplayDevice>();

		startTimingChannel();
		startControlChannel();
		startAudioChannel();
		}

		  
		bool isServerAvailableWithConnectedClient()
			{
			if	( _server == null ||  
				  ! _server.IsStreaming			||
				  _server.StreamingClient == null	||
				  _server.RTPStreamReceiver == null) 
				{
				return false;
			    }
			else
				{
				return true;
				}
			}

		/// <summary>
		/// Returns false for null and true for an already registered device, leaving its state
		/// untouched. A new device gets an empty resend list, and one already streaming starts in
		/// Buffering so manage records its first RTP timestamp.
		/// </summary>
		public bool RegisterDevice (AirplayDevice device)
			{
			lock (syncRegisterDevice)
				{
				if (device == null)
					{
					Trace.WriteLine("RegisterDevice - Exit due to error device is null");
	
					return false;
					}

				if (_registeredDevicesList.Contains(device))
					{
					Trace.WriteLine("RegisterDevice - Exit . Device already exists.");
					return true;
					}

				device.ResendList = new List<ushort>();
				device.LateResends = false;
				device.FirstRTPPacket = 0;
				if (device.SubState == AirplayDevice.ConnectedSubState.Streaming)
					{
					device.Buffering = true;
				    }
				else
					{
					device.Buffering = false;
					}



				lock (deviceListLock)
					{
					_registeredDevicesList.Add(device);
				    }
				return true;
				}
			}

		/// <summary>
		/// The empty check is read without a lock. On a successful removal the device's late-resend
		/// and buffering flags are cleared.
		/// </summary>
		public void UnregisterDevice (AirplayDevice device )
			{
			if (_registeredDevicesList.Count ==0)
				{
				Trace.WriteLine("UnregisterDevice - Exit - List is empty already.");
				return;
			    }

			lock (syncRegisterDevice)
				{
				bool removeResult= false;
				lock (deviceListLock)
					{
					removeResult = _registeredDevicesList.Remove(device);				
					}
				if ( ! removeResult) 
					{
					Trace.WriteLine("Device does not exist in the monitoring List");
					}
				else
					{
					device.LateResends = false;
					device.Buffering= false;	
					}            
				}
			}

		public void UnregisterAllDevices()
			{
			// Iterates a snapshot because UnregisterDevice removes from the live list.
			foreach (AirplayDevice device in deviceListCopy())
				{
				UnregisterDevice(device);
				}
			}

		/// <summary>
		/// Snapshot lets callers loop without holding the lock while registrations change; returns
		/// null if the list is null or copying throws.
		/// </summary>
		List<AirplayDevice> deviceListCopy()
			{
			try
				{
				if (_registeredDevicesList!=null)
					{
					lock ( deviceListLock)
						{
						return new List<AirplayDevice>(_registeredDevicesList);
						}
				    }
				}
			catch (Exception ex)
				{
				Trace.TraceError("DeviceListCopy: "+ex.Message);
				Trace.Flush();
			    }
			return null;
			}

		/// <summary>
		/// Matches on IP address only, ignoring the port, and returns the first registered device
		/// with that address.
		/// </summary>
		AirplayDevice EPToDevice ( IPEndPoint ep)
			{
			foreach (AirplayDevice device in deviceListCopy())
				{
				if (ep.Address.Equals(device.IPAddress)) 
					{
					return device;
				    }
				}
			return null;
			}

		/// <summary>
		/// Runs once. Closing the sockets completes pending receives, whose callbacks then see
		/// _disposing and stop re-arming.
		/// </summary>
		public void Dispose()
			{
			if (_disposing)
				{
				return;
			    }
			_disposing = true;

			if (_server != null)
				{
				_server.UnRegisterRelay(this);
				}

			stopTimingChannel();

			stopControlChannel();

			stopAudioChannel();

			}
		/// <summary>
		/// Null when no client is streaming; the audio loop treats that as having no source.
		/// </summary>
		public AudioBuffer Buffer 
			{
			get
				{
				if  (! isServerAvailableWithConnectedClient()) 
					{
					return null;  
				    }
				return _server.RTPStreamReceiver.ABuffer;
				}
			}

		void startAudioChannel ()
			{
			// Port 0 binds an OS-chosen port; the thread is background so it does not keep the
			// process alive.
			audioPortClient = new UdpClient(0);
			audioPortClient.Client.SendBufferSize = 24576;
			audioChannelThread = new Thread(new ThreadStart (audioChannelThreadEntry));
			audioChannelThread.Name= "Audio Streaming Thread";
			audioChannelThread.Priority = ThreadPriority.Highest;
			audioChannelThread.IsBackground=true;
			audioChannelThread.Start();
			}

		public ushort CurrSeqNum
			{
			get
				{
				// Returns 0 before sending starts, which cannot be told apart from sequence number
				// 0.
				return currSeqNum ?? 0 ;           
                }
			}

		public uint CurrRTPNum
			{
			get
				{
				try
					{
					// Any failure, such as no buffer, null currSeqNum or an empty slot, yields 0;
					// manage treats 0 as not yet recorded and retries later.
					return Buffer.audioPacketBuffer[currSeqNum.Value].RTPTimeStamp.Value;
				    }
				catch (Exception )
					{
					return 0 ;
					}                
				}
			}


		void audioChannelThreadEntry ()
			{
			byte[] decryptedPacket = null;
			byte[] packet = null;	

			while (! _disposing)
				{
				// Called each pass; manage throttles itself to once per manageInterval.
				manage();
				if (stopChannelFlag) 
					{
					break; // end prematurely
				    }
				if (Buffer !=null)
					{
					// A difference means either new packets past the last one sent, or a restart
					// after currSeqNum was reset to null.
					if ( currSeqNum != Buffer.tail)
                        {
                        // Restart begins at the current tail instead of replaying older buffer
                        // contents; streaming devices go to Standby and lose stale resends.
                        if (currSeqNum==null)
                            {
							currSeqNum= Buffer.tail;

							foreach (var device in deviceListCopy())
								{
								if (device != null &&
									device.Status==AirplayDevice.DeviceStatus.Connected &&
									device.SubState==AirplayDevice.ConnectedSubState.Streaming)
									{
									device.Standby();							
									if (device.ResendList !=null)
										{
										lock (resendListAccessLock)
											{
											device.ResendList.Clear();
											}
								        }
									}
								}
							}
						else
							{
							// One packet per pass; the ushort wraps in the default unchecked
							// context, so with tail 3 and current 65534 it sends 65535, 0, 1, 2,
							// 3.
							currSeqNum ++;
							}

						try
							{
							// On failure the index has already advanced, so that packet is
							// skipped, not retried.
							decryptedPacket = Buffer.audioPacketBuffer[currSeqNum.Value].DecryptedPacket;
							packet          = Buffer.audioPacketBuffer[currSeqNum.Value].Packet;
							}
						catch (Exception ex )
							{
							Trace.TraceError("78: " + ex.Message);
							continue;
						    }

						if ( decryptedPacket==null || packet==null )
                            {
							continue;
                            }

						// The pointer still advances with no devices, so a device registered later
						// starts near the tail.
						if (_registeredDevicesList.Count==0)
							{
							continue;
							}

						// Devices left in Standby by a restart are resumed only once a real packet
						// is ready, with their old resend entries dropped.
						foreach (var device in deviceListCopy())
							{
							if (device != null &&
								device.Status==AirplayDevice.DeviceStatus.Connected &&
								device.SubState==AirplayDevice.ConnectedSubState.Standby)
								{
								device.Resume();
								if (device.ResendList !=null)
									{
									lock (resendListAccessLock)
										{
										device.ResendList.Clear();
										}
                                    }
								}
							}

						
						// Only Streaming devices get audio; Waiting ones flushed by manage are
						// skipped until restored. A send failure on one device does not stop the
						// rest.
						foreach (var device in deviceListCopy())
							{
							if (device != null &&
								device.SubState==AirplayDevice.ConnectedSubState.Streaming)
								{
								try
									{
									// Devices needing encryption get the packet as received;
									// others get the decrypted copy.
									if (device.EncryptionNeeded)
										{
										audioPortClient.Client.SendTo(packet,0, packet.Length,
										                SocketFlags.None, device.AudioEndpoint);
										}
									else
										{
										audioPortClient.Client.SendTo(decryptedPacket,0, decryptedPacket.Length,
										                SocketFlags.None, device.AudioEndpoint);
										}

									}
								catch (Exception ex )
									{
									Trace.TraceError("Relay_AudioChannel: " + ex.Message);
									}
								}
							}


						}
					else
						{
						// Caught up with the tail, so idle time serves at most one resend per
						// device per pass, keeping live audio first.
						if (isAnyResendPending())
							{
							// there is a chance to resend packets
							try
								{
								resendOne();
								}
							catch (Exception ex)
								{
								Trace.TraceError("137: " + ex.Message);
								}
						    }
						else
							{
							audioChannelThreadWaitHandle.WaitOne(20);
							}
						}
				    }
				else
					{
					// No source: streaming devices go to Standby and currSeqNum resets so the next
					// source starts at its own tail.
					foreach (var device in deviceListCopy())
						{
						if (device != null &&
							device.Status == AirplayDevice.DeviceStatus.Connected &&
							device.SubState== AirplayDevice.ConnectedSubState.Streaming)
							{
							device.Standby();
							if (device.ResendList != null)
							    {
								lock (resendListAccessLock)
									{
									device.ResendList.Clear();
									}
							    }
							}
						}
					currSeqNum = null;
					audioChannelThreadWaitHandle.WaitOne(manageInterval); // wont start until source is available
				    }
				}
			}


		void stopAudioChannel ()
			{ 
			// The flag ends the loop after its next manage call; closing the socket makes any
			// in-flight send throw, which is caught per device.
			stopChannelFlag = true;
			audioPortClient.Close();
			}


		public int ControlPortNumber
		{
		get
			{
			// Port the OS assigned to the control socket.
			return ((IPEndPoint) controlPortClient.Client.LocalEndPoint).Port;
		    }
		}

		void startControlChannel ()
			{
			resendRequestQ=new Queue<ResendRequest>();
			controlPortClient= new UdpClient(0);
			// Starts the async receive chain; each callback re-arms it.
			controlPortClient.Client.ReceiveBufferSize=24576;
			controlPortClient.BeginReceive(new AsyncCallback(controlPacketReceived), null);
			}


		/// <summary>
		/// Sends the first SizeOfSyncPacket bytes of the packet to the control endpoint of each
		/// streaming device; devices without one are skipped. Runs on the thread pool.
		/// </summary>
		void sync (byte[] rawPacket)
			{
			Trace.Write("|");
			if (syncInProgress)
				{
				return;
                }
			syncInProgress=true;	   
			if (_registeredDevicesList.Count==0)
                {
				syncInProgress=false;
                return;
				}

			foreach (var device in deviceListCopy())
				{
				if (device!=null && device.SubState==AirplayDevice.ConnectedSubState.Streaming)
					{
					try 
						{
						if (device.ControlEndpoint!=null)
							{
							controlPortClient.Send(rawPacket,SyncPacket.SizeOfSyncPacket, device.ControlEndpoint);
							}
						}
					catch (Exception ex )
						{
						Trace.TraceError("Unable to send Sync Packet: "+ex);
						}
					}
				}
			syncInProgress=false;
			}



		/// <summary>
		/// Returns without re-arming while disposing, which ends the chain. A failed EndReceive
		/// still re-arms so one bad datagram does not stop reception.
		/// </summary>
		void controlPacketReceived(IAsyncResult ar)
			{
			Trace.Write("R");
			UDPPacketsReceptionIsActive = true;
			if (_disposing)
				{
				Trace.WriteLine("controlPacketReceived - Exit. Disposing is set");
				return; // No further processing
			    }

			var r= new ResendRequest();
			try
				{   
				IPEndPoint senderAddress = null;
				byte[] rawPacket=  controlPortClient.EndReceive(ar,ref senderAddress);

				r.ipEndpoint= senderAddress;
				r.packet= rawPacket;
				}
			catch (Exception ex )
				{
				Trace.TraceError("Error at Control EP:" + ex);
				Trace.WriteLine("controlPacketReceived - Exit.");
				queueControlBeginReceive();
				return;  
			    }

			
			addRequestToDeviceResendQ(r);

			// Wakes the audio thread so the new resend entries are served promptly.
			audioChannelThreadWaitHandle.Set();

			queueControlBeginReceive();			
			}


		/// <summary>
		/// Adds the requested range to the sender device's resend list, only for devices in the
		/// Streaming substate.
		/// </summary>
		void addRequestToDeviceResendQ(ResendRequest request)
			{        
			if (request!=null)
				{
				ResendPacket packetReceived = ResendPacket.deserialize(request.packet);
				IPEndPoint deviceEndpoint = request.ipEndpoint;
				if (packetReceived == null || deviceEndpoint== null)
					{
					Trace.Write("X");
				    }
				else
					{
					// find device
					var device=EPToDevice(deviceEndpoint);
					if (device ==null)
					    {
					    return;
					    }


					if (device!= null && 
						device.SubState != AirplayDevice.ConnectedSubState.Streaming)
						{
						return;
					    }

					lock (resendListAccessLock)
						{
						// The range wraps with the ushort cast: missed 65534 and count 3 give
						// 65534, 65535 and 0. Numbers already listed are skipped.
						for (ushort inext=0;inext<packetReceived.count;inext++)
							{
							if (device != null)
								{
								if (!device.ResendList.Contains(
									(ushort) (packetReceived.missedSeqNumber + inext) ))
									{
									// add diagnostic counters
									device.ResendCounter++;

									// limit resend list
									if ( device.ResendList.Count > 50)
										{
										Trace.Write(">");
										return;
									    }

									device.ResendList.Add((ushort) (packetReceived.missedSeqNumber + inext) );
								    }
								}
								if (device != null)
									{
									// Sorted after every addition so resendOne's first element is
									// the earliest in wraparound order.
									device.ResendList.Sort(comparer);
								    }
							}
						}


					}
	            }			
			}


		/// <summary>
		/// Pops each device's earliest pending sequence number and resends the matching buffer
		/// copy.
		/// </summary>
		void resendOne ()
			{
			try
				{
				foreach (var device in deviceListCopy())
					{
								
					if (device != null && Buffer != null)
						{
						if (device.ResendList.Count>0)
							{
							ushort seqNum;

							lock (resendListAccessLock)
								{                            
								seqNum = device.ResendList[0];
								device.ResendList.Remove(seqNum);
							    }

							byte[] packetToSend = null;
							if (device.EncryptionNeeded)
								{
								packetToSend = Buffer.audioPacketBuffer[seqNum].Packet;
							    }                
                            else    
								{
								packetToSend = Buffer.audioPacketBuffer[seqNum].DecryptedPacket;
							    }

							// The slot has no packet, so the device is marked LateResends and the
							// request is dropped.
							if  (packetToSend == null) 
								{
								Trace.Write("!");
								device.LateResends = true; // we did our best, we can still continue to listen and sync.
							    
							    }
							else
								{
								if (device.SubState == AirplayDevice.ConnectedSubState.Streaming)
									{
									// With a control endpoint the packet is wrapped in a
									// RangeResendResponse header and sent on the control socket;
									// otherwise it goes raw to the audio endpoint.
									if (device.ControlEndpoint != null)
										{
										RTPHeader hdr = getResendHeader(packetToSend.Length);
										Byte[] wrappedPacket = new byte[RTPHeader.SizeOfHeader+packetToSend.Length];
										System.Buffer.BlockCopy(hdr.serialize(),0, wrappedPacket, 0, RTPHeader.SizeOfHeader);
										System.Buffer.BlockCopy(packetToSend, 0, wrappedPacket, RTPHeader.SizeOfHeader,packetToSend.Length);													
										controlPortClient.Send(wrappedPacket,wrappedPacket.Length,device.ControlEndpoint);
									    }
									else
										{
										audioPortClient.Client.SendTo(packetToSend, 0, packetToSend.Length,
										                              SocketFlags.None, device.AudioEndpoint);
									    }
								    }
							    }
						    }

					    }
					    }
						}
			catch (Exception ex )
				{
				// Any error aborts the pass and empties every device's resend list.
				Trace.TraceError("276: " + ex.Message );
				// clear resendlists

				foreach (var device in deviceListCopy())
					{

					if (device != null && device.ResendList != null) 
						{
						lock (resendListAccessLock)
							{
							device.ResendList.Clear();
						    }

					    }
					    }
				}
			}

		/// <summary>
		/// The seqNum field carries the packet length in 4-byte words, rounded up: 1027 bytes gives
		/// 256 remainder 3, so 257.
		/// </summary>
		RTPHeader getResendHeader (int packetSize)
			{
			RTPHeader result = new RTPHeader();
			result.type = PayloadType.RangeResendResponse;
			result.seqNum = (ushort) (packetSize / 4);
			if ((packetSize % 4) > 0)
                {
				result.seqNum=(ushort) (result.seqNum + 1);
                } 			  
			return result;
            
			}
		void stopControlChannel()
			{ 
			controlPortClient.Close();
			}




		/// <summary>
		/// Any exception counts as nothing pending, so the audio thread waits instead of resending.
		/// </summary>
		bool isAnyResendPending ()
			{
			try
				{
				foreach (var device in deviceListCopy())
					{
					if (device != null && device.ResendList.Count>0 &&
						device.SubState== AirplayDevice.ConnectedSubState.Streaming )
						{
						return true;
					    }
					    }

                }
			catch
				{
				return false;
			    }
			return false;
			}

		void queueControlBeginReceive ()
			{
			// Retries immediately up to 200 times; if all fail the receive chain stops and only
			// the error is logged.
			int countdown = 200;
			while (countdown >0)
				{
				try
					{                
					controlPortClient.BeginReceive(new AsyncCallback(controlPacketReceived),null);
					break;
				    }
				catch 
					{
					countdown-=1;
					continue;
				    }                                
			    }
			if (countdown==0)
				{
				Trace.TraceError("ErrConQBeginReceiveFailed");
			    }  
			}

		/// <summary>
		/// Runs sync on the thread pool so the caller is not blocked; a packet arriving while a
		/// sync runs is dropped, not queued.
		/// </summary>
		public void SendSynchronizationPacket(byte[] rawPacket)
			{

			try
				{
				if (_registeredDevicesList.Count>0 && !syncInProgress)
					{
					Task.Run(()=> sync(rawPacket));
				    }
			    }
			catch (Exception ex)
				{
				Trace.Write("%-" + ex.Message); 
			    }
			}


		public void BufferChanged()
			{
			// Forces the audio thread to restart at the new buffer's tail.
			currSeqNum = null;

			// start sending audio data
			audioChannelThreadWaitHandle.Set();
			}

		/// <summary>
		/// Housekeeping driven from the audio thread: pings, buffering state, and flushing or
		/// restoring devices by how far sending lags the tail.
		/// </summary>
		void manage()
			{ 
			if ((DateTime.Now-timeOfLastManagement).TotalMilliseconds < manageInterval)
                {
				return;
                }

			timeOfLastManagement=DateTime.Now;             

			if (_registeredDevicesList.Count==0)
                {
				return;
                }

			// notice disconnections
			if ((DateTime.Now-timeOfLastPing).TotalSeconds >15 && DeviceController !=null)
                {
				DeviceController.PingAll();
				timeOfLastPing = DateTime.Now;

                }

			foreach (var device in deviceListCopy())
				{
				try
					{
					// Buffering ends with no buffer or in Standby; otherwise the first call
					// records the current RTP timestamp and a later call ends buffering once the
					// receiver's timestamp is past it.
					if ( device != null &&  device.Buffering)
						{
						if (Buffer == null || device.SubState== AirplayDevice.ConnectedSubState.Standby)
							{
							device.Buffering=false;
							}
						else if (device.FirstRTPPacket==0)
							{
							device.FirstRTPPacket= CurrRTPNum;
							}
						else if (device.FirstRTPPacket < _server.RTPStreamReceiver.getCurrentRTPTimeStamp())
							{
							device.Buffering=false;
							}

						device.NotifyBufferingStatsChanged();
                        }
					}
				catch (Exception ex)
					{
					// A failure ends buffering for that device only; the loop moves on to the
					// others.
					Trace.TraceError("AudioSource Manage: " + ex.InnerException);
					device.Buffering=false;
					device.NotifyBufferingStatsChanged();
				    }
				}

			// manage the flush and unflushing logic
			try
				{
				if ((DateTime.Now-timeOfLastFlushOrUnflush).TotalMilliseconds > 2000 )
					{ 
					// With no live buffer, every Waiting device is put back to Streaming.
					if ( Buffer==null || currSeqNum==null)
						{
						// buffer not alive
						foreach (var device in deviceListCopy())
							{
							if (device.SubState==AirplayDevice.ConnectedSubState.Waiting)
								{
								device.SubState=AirplayDevice.ConnectedSubState.Streaming;
								}
						    }
						return;
					    }
					// or, carry on
					var diff = (ushort) (Buffer.tail.Value -currSeqNum.Value);                        
					// Lag over 100 flushes one streaming device, the one with the worst health
					// index, else the latest connected. Its resends are cleared and the flush runs
					// on the thread pool.
					if (diff>100)
						{

						//Device with worst connection is selected
						var selectedDevice= deviceWithWorstConnection();
						if (selectedDevice!=null)
                            {
							Trace.WriteLine("Selected Device is: " +selectedDevice.Name);
                            }


						if (selectedDevice==null)
						    {
							selectedDevice= getLastStreamingDevice();
						    }

						if (selectedDevice!=null)
							{
							selectedDevice.SubState=AirplayDevice.ConnectedSubState.Waiting;
							selectedDevice.Buffering=false;
	
							ThreadPool.QueueUserWorkItem(p=>selectedDevice.Flush());
							Trace.WriteLine(selectedDevice.Name + " was flushed:" + diff);

							lock (resendListAccessLock) 
								{
								selectedDevice.ResendList.Clear();
								}

							// The timer is reset only when lag is under 200, so at 200 or more
							// another device can be flushed on the next manage run 150 ms later.
							if (diff<200)
							    {
								timeOfLastFlushOrUnflush = DateTime.Now ;
							    }
						    }


					    }
					else if (diff<50)
						{

						var deviceWaiting= getFirstWaitingDevice();
						if (deviceWaiting!=null)
							{
							// clear resend list
							lock (resendListAccessLock) 
								{
								deviceWaiting.ResendList.Clear();
							    }

							deviceWaiting.SubState= AirplayDevice.ConnectedSubState.Streaming;
							deviceWaiting.Buffering=true;
							deviceWaiting.FirstRTPPacket = CurrRTPNum;
							Trace.WriteLine(deviceWaiting.Name + " was recorded:" + diff);
							timeOfLastFlushOrUnflush = DateTime.Now;
					        }
					    }
				    }
				}
			catch (Exception ex)
				{
				// On any error all Waiting devices go back to Streaming so none stays parked.
				Trace.TraceError("Flush-Unflush" + ex.Message);

				foreach (var device in deviceListCopy())
					{
					if (device.SubState==AirplayDevice.ConnectedSubState.Waiting)
						{
						device.SubState=AirplayDevice.ConnectedSubState.Streaming;
						}
					}              
				}
			}


		/// <summary>
		/// Latest ConnectionTime among streaming devices; with &gt;=, ties go to the later one in
		/// list order.
		/// </summary>
		AirplayDevice getLastStreamingDevice ()
			{
			DateTime smallestDateSoFar= new DateTime(1900,12,20);
			if (_registeredDevicesList.Count>0 )
				{
				AirplayDevice result= null;
				foreach (var device in deviceListCopy())
					{
					if (device != null && device.ConnectionTime >= smallestDateSoFar
					    && device.SubState == AirplayDevice.ConnectedSubState.Streaming)
						{
						result = device;						
						smallestDateSoFar= device.ConnectionTime;
				        }
				    }
				return result;
			    }
			else return null;
			}

		/// <summary>
		/// Earliest ConnectionTime among Waiting devices; with &lt;=, ties go to the later one in
		/// list order.
		/// </summary>
		AirplayDevice getFirstWaitingDevice ()
			{
			DateTime smallestDateSoFar= new DateTime(2200,12,20);
			if (_registeredDevicesList.Count>0 )
				{
				AirplayDevice result= null;
				foreach (var device in deviceListCopy())
					{
					if (device != null
					    &&  device.ConnectionTime <= smallestDateSoFar
						&& device.SubState == AirplayDevice.ConnectedSubState.Waiting)
						{
						result = device;						
						smallestDateSoFar= device.ConnectionTime;
				        }
				    }

				return result;
			    }
			else 
				{
				return null;
			    }
			}

        /// <summary>
        /// The code treats a higher health index as worse; among streaming devices ties keep the
        /// first found.
        /// </summary>
        private AirplayDevice deviceWithWorstConnection ()
			{
			AirplayDevice worstDevice= null;

			foreach (var device in deviceListCopy())
				{
				if (device != null && 
					device.SubState== AirplayDevice.ConnectedSubState.Streaming)
					{
					if (worstDevice==null)
						{
						worstDevice= device;
					    }
					else if (device.GetConnectionHealthIndex() >  worstDevice.GetConnectionHealthIndex() )
						{
						worstDevice = device;						
				        }
				    }
			    }
			return worstDevice;
            
			}



		/// <summary>
		/// Pairs a control datagram with its sender between EndReceive and parsing.
		/// </summary>
		class ResendRequest
			{
			public IPEndPoint ipEndpoint;
			public byte[] packet;
		    }


		public int TimingPortNumber
			{
			get
				{
				// Port the OS assigned to the timing socket.
				return ((IPEndPoint) timingPortClient.Client.LocalEndPoint).Port;
				}                
			}
        
		void startTimingChannel ()
			{
			timingPortClient = new UdpClient(0);
			timingPortClient.BeginReceive(new AsyncCallback(timingPacketReceived), null);
			}

		/// <summary>
		/// Every exit except disposing re-arms the receive. Without a streaming client there is no
		/// clock to answer from, so the request goes unanswered.
		/// </summary>
		void timingPacketReceived( IAsyncResult ar)
			{
			UDPPacketsReceptionIsActive = true;

            if (_disposing)
				{
				Trace.WriteLine("timingPacketReceived - Exit. Disposing flag is set. ");
				return; // No further processing
			    }
			if ( ! isServerAvailableWithConnectedClient())
				{
				Trace.TraceError("in Timing Packet Received 70: isServerAvailableWithConnectedClient failed");
				queueTimingBeginReceive();
				Trace.WriteLine("timingPacketReceived - Exit. ");
				return;
			    }   

			TimingPacket packet = null;
			IPEndPoint senderAddress = new IPEndPoint(IPAddress.Any,0);
            
			try
				{   
				byte[] rawPacket= timingPortClient.EndReceive(ar,ref senderAddress);    
				packet=TimingPacket.deserialize(rawPacket);
				}
			catch (Exception ex )
				{
				Trace.TraceError("Error at Timing EP:" + ex);
				queueTimingBeginReceive();
				Trace.WriteLine("timingPacketReceived - Exit. ");
				return;  
			    }
			if (packet==null)
				{
				Trace.TraceError("Invalid Timing Packet");
				queueTimingBeginReceive();
				Trace.WriteLine("timingPacketReceived - Exit. ");
				return ;  // did not receive, send request once more
			    }   
			if (packet.header.type != PayloadType.TimingRequest)
				{
				Trace.TraceError("Invalid Timing Packet (2)");
				queueTimingBeginReceive();
				Trace.WriteLine("timingPacketReceived - Exit. ");
				return;
			    }
            
			RTPHeader header = new RTPHeader();
			TimingPacket replyPacket = new TimingPacket();
			replyPacket.header= header;

			header.type= PayloadType.TimingResponse;
			// The reply echoes the request's sequence number and sender time, and stamps both
			// received and send times with one clock reading.
			header.seqNum = packet.header.seqNum;

			replyPacket.referenceTime= packet.sendTime;
			replyPacket.receivedTime= _server.RTPStreamReceiver.Clock.GetCurrentNTPTime();// now
			replyPacket.sendTime= replyPacket.receivedTime ;     

			try
				{
				timingPortClient.Send(replyPacket.serialize(), TimingPacket.SizeOfTimingPacket, senderAddress);
				}
			catch (Exception ex)
				{
				Trace.TraceError("timingPortClient.Send failed: " + ex.Message);
					queueTimingBeginReceive();
					return;
				}               
			queueTimingBeginReceive();
			}

		void queueTimingBeginReceive ()
			{
			// Same bounded immediate retry as the control channel; after 200 failures timing
			// requests are no longer received.
			int countdown = 200;
			while (countdown >0)
				{
				try
					{                    
					timingPortClient.BeginReceive(new AsyncCallback(timingPacketReceived), null);               
					break;
				    }
				catch 
					{
					countdown-=1;
					continue;
					}                           
                
			    }
			if (countdown==0)
				{
				Trace.TraceError("ErrQTimingBeginReceiveFailed");
			    }  
			}

		/// <summary>
		/// A failure while closing is only logged, so Dispose continues to the other channels.
		/// </summary>
		void stopTimingChannel()
			{
			try
				{          
				timingPortClient.Close();
			    }
			catch (Exception ex) 
				{
				Trace.TraceError("stopTimingChannel: " + ex.Message);
			    }
			}


		/// <summary>
		/// Orders 16-bit sequence numbers circularly: a difference larger than 0x7fff is taken as
		/// wraparound. Compare(2, 65534) gives diff -65532, so it returns 1 and 2 sorts after
		/// 65534; Compare(10, 5) returns 1.
		/// </summary>
		public class ResendQComparer : IComparer<UInt16>
			{
			public int Compare(ushort SeqNum1, ushort SeqNum2)
				{
				int diff = SeqNum1- SeqNum2;

				if (diff > 0)
					{
					if (diff > 0x7fff)
                        {
						return -1;
                        }
					else return 1;
				    }
				else if (diff == 0)
					{
					return 0;
				    }
				else if (diff <0)
					{
					if ( (diff*-1) > 0x7fff)
                        {
						return 1;
                        }
					else return -1;
				    }
				else return -1;
				}
			}}}
