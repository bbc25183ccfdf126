/*
 * Talks to a UV detector over a raw TCP NetMQ StreamSocket. A poller timer queues ASCII request
 * frames, SendReady writes them out, and received bytes pass through a NetMQQueue to a
 * low-priority background thread. That thread reassembles 16-byte frames that start with 0x21 and
 * end with 0x0A, checks their checksum, deserializes them into UVCommand and leaves them in
 * CommandQueue for other code to read. LoadCfg must run before Run, because it creates the queues
 * and reads the config that Run and the timer use, and Run blocks its caller in the poller loop.
 * Connection state is reported through ErrorHandler under module id 1003.
 */
using Google.Protobuf;
using NetMQ;
using NetMQ.Monitoring;
using NetMQ.Sockets;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    public class UV
    {
        /// <summary>
        /// Holds parsed packets for consumers; GetUVCommand drops the oldest entry once more than
        /// 10000 are queued.
        /// </summary>
        public ConcurrentQueue<UVCommand> CommandQueue { get; set; }
        /// <summary>
        /// Holds outgoing request strings, filled by the timer and drained by SendReady, both on
        /// the poller thread.
        /// </summary>
        public ConcurrentQueue<string> send;
        public UVCfg uvcfg { get; set; }

        NetMQQueue<byte[]> queue;
        BinarySerialization.BinarySerializer binarySerializer;
        /// <summary>
        /// Running error count shown in every parse or receive error log line.
        /// </summary>
        long count;
        NetMQTimer netMQTimer { get; set; }
        public bool IsConnected { get; set; }
        
        /// <summary>
        /// Returns true only when the system config file yields a UVCfg; any exception is logged
        /// and gives false.
        /// </summary>
        public bool LoadCfg(string sysCfg, string usrCfg)
        {
            try
            {
                queue = new NetMQQueue<byte[]>();
                CommandQueue = new ConcurrentQueue<UVCommand>();
                send = new ConcurrentQueue<string>();

                binarySerializer = new BinarySerialization.BinarySerializer();

                uvcfg = Common.mConfig.XmlRead<UVCfg>(sysCfg, false);

                if (uvcfg != null)
                {
                    return true;
                }
            }
            catch (System.Exception e) { Logger.Log.Error(e); }
            return false;
        }

        /// <summary>
        /// Keeps recently logged junk prefixes from GetMessage, so repeated garbage is logged once
        /// rather than on every frame.
        /// </summary>
        List<string> infolist = new List<string>();

        public void Run()
        {
            // The timer starts disabled and is switched on only by Monitor_Connected, so no
            // requests pile up before the link exists.
            netMQTimer = new NetMQTimer(TimeSpan.FromSeconds(uvcfg.NetMQTimerInterval));
            netMQTimer.Enable = false;
            netMQTimer.Elapsed += NetMQTimer_Elapsed;
         
            using (var client = new StreamSocket())
            {
                var p = new NetMQPoller();
                p.Add(netMQTimer);
                using (p)
                {
                    using var monitor = new NetMQMonitor(client, "inproc://monitor.socket", SocketEvents.Connected | SocketEvents.Disconnected);
                    // Error 1 of module 1003 is raised before connecting and cleared by the first
                    // Connected event.
                    ErrorHandler.GetInstance().UpdateError(1003, 1);
                    monitor.Connected += Monitor_Connected;
                    monitor.Disconnected += Monitor_Disconnected;
                    // Attached to the poller, the monitor listens before the connect below, so a fast
                    // connect's event is not lost.
                    monitor.AttachToPoller(p);

                    // On close, unsent data is kept for up to five seconds.
                    client.Options.Linger = TimeSpan.FromSeconds(5);
                    client.Connect($"tcp://{uvcfg.IP}:{uvcfg.Port}");
                    p.Add(client);
                    
                    client.SendReady += Client_SendReady;
                    client.ReceiveReady += Client_ReceiveReady;

                    Thread thread = new Thread(new ThreadStart(UVCommandThread));
                    thread.Priority = ThreadPriority.Lowest;
                    // A background thread, so the blocked reader does not keep the process alive.
                    thread.IsBackground = true;
                    thread.Start();
                    p.Run();
                }
            }
        }

        /// <summary>
        /// Error 3 is active while disconnected and error 2 while connected. Each is raised only
        /// when not already present, so repeated events add no duplicates.
        /// </summary>
        private void Monitor_Disconnected(object sender, NetMQMonitorSocketEventArgs e)
        {
            netMQTimer.Enable = false;

            IsConnected = false;

            if (!ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == 1003 && x.Cfg.ErrorId == 3))
            {
                ErrorHandler.GetInstance().UpdateError(1003, 3);
            }
            if (ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == 1003 && x.Cfg.ErrorId == 2))
            {
                ErrorHandler.GetInstance().UpdateError(1003, 2, false);
            }
            Logger.Log.Info($"UV Socket disconnected.");
        }

        private void Monitor_Connected(object sender, NetMQMonitorSocketEventArgs e)
        {
            netMQTimer.Enable = true;
            IsConnected = true;

            if (ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == 1003 && x.Cfg.ErrorId == 1))
            {
                ErrorHandler.GetInstance().UpdateError(1003, 1, false);
            }
            if (ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == 1003 && x.Cfg.ErrorId == 3))
            {
                ErrorHandler.GetInstance().UpdateError(1003, 3, false);
            }
            if (!ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == 1003 && x.Cfg.ErrorId == 2))
            {
                ErrorHandler.GetInstance().UpdateError(1003, 2);
            }
            Logger.Log.Info($"UV Socket connected.");
        }

        /// <summary>
        /// Each tick queues one request per UVPFCList entry, but only while fewer than 100 are
        /// waiting. With 3 entries and the default 2 s interval, that is 3 frames every 2 s, and
        /// the queue can pass 100 by at most the list length minus one.
        /// </summary>
        private void NetMQTimer_Elapsed(object? sender, NetMQTimerEventArgs e)
        {
            if (send.Count < 100)
            {
                uvcfg.UVPFCList.ForEach(x => { 
                    send.Enqueue(UVHelp.Create(uvcfg.DeviceID,x.AI, x.PFC, x.Value)); 
                });
            }
        }
        private void Client_SendReady(object? sender, NetMQSocketEventArgs e)
        {
            while (send.TryDequeue(out string item))
            {
                // Each request goes out as two frames: the socket's identity followed by the ASCII
                // payload.
                e.Socket.SendMoreFrame(e.Socket.Options.Identity).SendFrame(item);
            }
        }

        /// <summary>
        /// Raw chunks may hold part of a frame or several frames, so they are collected into one
        /// growing buffer. GetMessage removes the frames it accepts from that list in place, and
        /// leftover bytes carry over to the next chunk.
        /// </summary>
        private void UVCommandThread()
        {
            List<byte> bytes = new List<byte>();
            while (true)
            {
                var arr = queue.Dequeue();
                bytes.AddRange(arr);
                
                // Below 16 bytes no full frame can exist yet, so nothing is scanned.
                if (bytes.Count >= 16)
                {
                    var lst = GetMessage(bytes, 0x21, 0x0A);
                    if (lst.Any())
                    {
                        foreach (var item in lst)
                        {
                            if (!GetUVCommand(item))
                            {
                                Logger.Log.Info($"当前错误计数:{++count} 解析数据异常:{Encoding.ASCII.GetString(item)}");
                            }
                        }
                    }
                    else
                    {
                        // When no frame is found in more than 128 bytes, the oldest 112 are logged
                        // and dropped. From 130 bytes, 18 remain, so a frame still arriving at the
                        // tail survives.
                        if (bytes.Count > 128)
                        {
                            Logger.Log.Info($"当前错误计数:{++count} 接收数据异常:{Encoding.ASCII.GetString(bytes.ToArray())}");
                            bytes.RemoveRange(0, 112);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Splits into 16-byte chunks only when the length is an exact multiple: 32 bytes give two
        /// chunks, 33 give none.
        /// </summary>
        private IEnumerable<byte[]> GetMessage(byte[] bytes)
        {
            IEnumerable<byte[]> lst = new List<byte[]>();

            var ret = Math.DivRem(bytes.Length, 16, out int rem);
            if (rem == 0)
            {
                for (int i = 0; i < ret; i++)
                {
                    lst = lst.Append(bytes.Skip(i * 16).Take(16).ToArray());
                }
            }
            return lst;
        }
        /// <summary>
        /// Finds each start byte and the first end byte at or after it, and accepts the span only
        /// when the end is exactly 15 past the start (16 bytes). For example, with two junk bytes,
        /// the start at 2 and the end at 17, bytes 2 to 17 become a frame, the junk is logged, 18
        /// bytes are removed and the scan restarts at 0. On any other distance the scan moves past
        /// that start byte, and the skipped bytes stay in the list.
        /// </summary>
        private IEnumerable<byte[]> GetMessage(List<byte> bytes, byte bt1, byte bt2)
        {
            IEnumerable<byte[]> lst = new List<byte[]>();
            int index = 0;
            do
            {
                index = bytes.FindIndex(index, x => x == bt1);
                if (index < 0)
                {
                    break;
                }

                var index2 = bytes.FindIndex(index, x => x == bt2);
                if (index2 < 0)
                {
                    break;
                }

                int diff = index2 - index;
                if (diff == 15)
                {
                    lst = lst.Append(bytes.Skip(index).Take(16).ToArray());
                    if (index != 0)
                    {
                        var infomessage = Encoding.ASCII.GetString(bytes.Take(index).ToArray());

                        if (!infolist.Contains(infomessage))
                        {
                            infolist.Add(infomessage);
                            Logger.Log.Info($"当前错误计数:{++count} 接收数据异常:{infomessage}");
                            // At 101 entries the two oldest are removed, leaving 99.
                            if (infolist.Count > 100)
                            {
                                infolist.RemoveRange(0, infolist.Count - 99);
                            }
                        }
                    }
                    bytes.RemoveRange(0, index2 + 1);
                    index = 0;
                }
                else
                {
                    index += 1;
                }
            } while (index < bytes.Count);

            return lst;
        }

        /// <summary>
        /// The checksum is checked before deserializing and a failed check returns false. A
        /// non-numeric checksum field or a deserialize error is logged and also gives false, which
        /// makes the caller log the frame.
        /// </summary>
        private bool GetUVCommand(byte[] message)
        {
            try
            {
                if (UVHelp.VerifyChecksum(message))
                {
                    UVCommand packet = binarySerializer.Deserialize<UVCommand>(message);
                    if (CommandQueue.Count > 10000)
                    {
                        CommandQueue.TryDequeue(out UVCommand _);
                    }
                    CommandQueue.Enqueue(packet);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e) { Logger.Log.Error(e); }
            return false;
        }

        private void Client_ReceiveReady(object? sender, NetMQSocketEventArgs e)
        {
            //工作线程不处理，交给队列线程处理
            // Each StreamSocket message starts with the peer's identity frame, which is not data.
            e.Socket.SkipFrame();
            // One frame per event; chunk boundaries need not match protocol frames, and
            // UVCommandThread reassembles them.
            queue.Enqueue(e.Socket.ReceiveFrameBytes());
        }
    }

    /// <summary>
    /// Read from XML by LoadCfg; defaults are device id 50, a 2-second request interval and port
    /// 8080.
    /// </summary>
    public class UVCfg
    {
        public uint ModuleId;
        public string ComId;

        public string Name { get; set; } = "PRISARIX";

        public List<ClientCmd> InitCmds { get; set; } = new List<ClientCmd>();

        public List<ErrorCfg> ErrorList = new List<ErrorCfg>();

        public UVCfg()
        {
            DeviceID = 50;
            NetMQTimerInterval = 2;
        }
        public string IP = "192.168.0.49";
        public int Port { get;  set; } = 8080;
        public int DeviceID { get;  set; }
        public double NetMQTimerInterval { get; set; }

        public string LampState { get; set; } = "UV灯状态";
        public string Wavelength { get; set; } = "UV波长";
        public string AUValue { get; set; } = "UV吸光度";

        /// <summary>
        /// Each entry becomes one request per timer tick, with its AI, PFC and Value passed to
        /// UVHelp.Create.
        /// </summary>
        public List<UVPFC> UVPFCList { get; set; }

        public List<SignalProcessorCfg> SignalSourceCfgList { get; set; }
    }

    public class UVPFC
    {
        public int AI { get; set; }
        public int PFC { get; set; }
        public string Value { get; set; }
    }
    /// <summary>
    /// Four members numbered 0 to 3, the same range as the two-digit binary lamp value that
    /// ConvertToUVStatus stores.
    /// </summary>
    public enum LampState
    {
        氘灯关,
        氘灯开,
        乌灯关,
        乌灯开,
    }

    public class UVStatus
    {
        public LampState LampState { get; set; }
        public int Wavelength { get; set; }
        public double AUValue { get; set; }
    }
}
