/*
 * Two pseudo-random generators and a TCP messaging layer built around the Manager singleton.
 * Received messages enter a synchronized queue through AddMessage, which any thread may call.
 * Update, run on the caller's thread, drains that queue through MessageFilter and then to the
 * handlers registered for each message's exact runtime type. Server listens on an IPv4 endpoint
 * and wraps each accepted socket in a Connection. OnNewConnection decides whether that Connection
 * is started or closed. Log either forwards to OnNetworkLog or appends to a file; the two
 * generators do not touch the networking types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;

namespace dorvaVik.Network
{
	//线性反馈移位寄存器的随机数生成器
    public class LFSR113
    {
        /// <summary>
        /// Four independent shift-register components. Each gen call advances all four and XORs
        /// them into one output.
        /// </summary>
        private uint z1;
        private uint z2;
        private uint z3;
        private uint z4;
        public LFSR113(uint s1, uint s2, uint s3, uint s4)
        {
            z1 = s1;
            z2 = s2;
            z3 = s3;
            z4 = s4;
            // The bounds follow from the masks in gen. A seed at or below its bound has no bits
            // above the low bits that gen masks off, and its feedback term r also shifts to zero.
            // The component therefore becomes 0 on the first call and stays 0. For example, z4 =
            // 127: 127 & 0xffffff80 = 0, and (127<<3 ^ 127) >> 12 = 0.
            if(z1 <= 1)
            {
                throw new System.ArgumentException("z1 <= 1", "z1");
            }
            if (z2 <= 7)
            {
                throw new System.ArgumentException("z2 <= 7", "z2");
            }
            if (z3 <= 15)
            {
                throw new System.ArgumentException("z3 <= 15", "z3");
            }
            if (z4 <= 127)
            {
                throw new System.ArgumentException("z4 <= 127", "z4");
            }
        }

        // get next random number
        // 生成下一个32位随机数
        public uint gen()
        {
            uint r;
            // Each component follows the same pattern. A feedback value r is built from shifted
            // copies of the old word. The masked high part of the word is then shifted up and
            // XORed with r. The masks drop 1, 3, 4 and 7 low bits respectively.
            r = ((z1 << 6) ^ z1) >> 13;
            z1 = ((z1 & 0xfffffffe) << 18) ^ r;
            r = ((z2 << 2) ^ z2) >> 27;
            z2 = ((z2 & 0xfffffff8) << 2) ^ r;
            r = ((z3 << 13) ^ z3) >> 21;
            z3 = ((z3 & 0xfffffff0) << 7) ^ r;
            r = ((z4 << 3) ^ z4) >> 12;
            z4 = ((z4 & 0xffffff80) << 13) ^ r;
            return z1 ^ z2 ^ z3 ^ z4;
        }

        //生成指定区间的随机数[min, max]
        public uint rgen(uint minN, uint maxN)
        {
            // Unsigned arithmetic: if maxN < minN the width wraps to a huge value.
            uint w = maxN - minN;
            // Over the whole range w + 1 wraps to 0, and every draw is in range.
            if (w == uint.MaxValue)
                return this.gen();
            // Division-based scaling: fac is the size of the bucket of 32-bit draws that maps to
            // each result value, and the loop below rejects draws past the last full bucket so
            // every value in [minN, maxN] is equally likely.
            uint maxU = uint.MaxValue;
            uint fac = maxU / (w + 1);
            // The test holds only when w + 1 divides 2^32 exactly (remainder of MaxValue is then
            // w). Then fac rises by one and no draw is ever rejected. Example: w = 3 gives
            // 4294967295 % 4 = 3, so fac becomes 2^30 and n = gen() / 2^30 is always 0..3.
            if (0 == maxU % (w + 1) - w)
                ++fac;
            uint n;
            while (true)
            {
                // Subtracting minN wraps modulo 2^32 and only shifts the draw. Adding minN back at
                // the end undoes it, so the result lands in [minN, maxN].
                n = this.gen() - minN;
                n /= fac;
                if (n <= w) break;
            }
            return n + minN;
        }

        // get next float random number
        // 生成[0, 1] 范围内的随机数
        public Double fgen()
        {
            // Dividing by uint.MaxValue rather than 2^32 means a draw of uint.MaxValue yields
            // exactly 1.0, so both ends are reachable.
            return this.gen() * 1.0 / uint.MaxValue;
        }
    };

	//WELL512随机数生成器
    public class WELLRNG512
    {
        /// <summary>
        /// Sixteen words used as a ring buffer. Each gen call rewrites two of them.
        /// </summary>
        private uint[] state = new uint[16];
        /// <summary>
        /// Position in the ring. It always stays in 0..15 because every update is masked with 15.
        /// </summary>
        private uint index = 0;

        public WELLRNG512(uint[] init_state)
        {
            if (init_state == null || init_state.Length != 16)
            {
                throw new System.ArgumentException("init_state.Length != 16", "init_state");
            }
            // The caller's array is copied, so later changes to it do not affect this generator.
            init_state.CopyTo(this.state, 0);
        }

        // get next random number
        // 生成下一个32位随机数
        public uint gen()
        {
            uint a, b, c, d;
            a = this.state[index];
            // Masking with 15 wraps the offset around the 16-word ring. For example, index 5 reads
            // word 2 here and word 14 below.
            c = this.state[(index + 13) & 15];
            b = a ^ c ^ (a << 16) ^ (c << 15);
            c = this.state[(index + 9) & 15];
            c ^= (c >> 11);
            a = this.state[index] = b ^ c;
            d = a ^ ((a << 5) & 0xDA442D24);
            // Adding 15 and masking steps the index back by one, with 0 wrapping to 15. The new
            // word at that position is overwritten and returned.
            index = (index + 15) & 15;
            a = this.state[index];
            this.state[index] = a ^ b ^ d ^ (a << 2) ^ (b << 18) ^ (c << 28);
            return this.state[index];
        }

        // get next uint random number in range [minN, maxN]
        //生成指定区间的随机数[min, max]
        public uint rgen(uint minN, uint maxN)
        {
            // Same bucket-and-reject scheme as LFSR113.rgen. Example: w = 2 gives fac = 4294967295
            // / 3 = 1431655765 with no increment, since the remainder is 0. Only the draw
            // 4294967295 maps to 3, and that draw is rejected and redrawn.
            uint w = maxN - minN;
            if (w == uint.MaxValue)
                return this.gen();
            uint maxU = uint.MaxValue;
            uint fac = maxU / (w + 1);
            if (0 == maxU % (w + 1) - w)
                ++fac;
            uint n;
            while (true)
            {
                n = this.gen() - minN;
                n /= fac;
                if (n <= w) break;
            }

            return n + minN;
        }

        // get next float random number
        // 生成[0, 1] 范围内的随机数
        public Double fgen()
        {
            // A draw of uint.MaxValue gives exactly 1.0 here as well.
            return this.gen() * 1.0 / uint.MaxValue;
        }
    };


	#region 消息包装
    //将传递过来的消息对象打包在此，用于异步消息队列
    ///对Connection和message包装
    internal class MessageData
    {
        /// <summary>
        /// Pairs a received message with its Connection while it waits in Manager's queue.
        /// RunMessage does not use this wrapper.
        /// </summary>
        public Connection connection;

        public object message;
    }
	#endregion
	#region 网络管理器->相当于老程序的connectionmgr
    /// <summary>
    /// Process-wide hub: it creates servers and connections, buffers received messages and
    /// dispatches them, and owns the fallback log file.
    /// </summary>
    public class Manager
    {
        public delegate void _OnServerError(Server server, Exception e);

        public delegate void _OnConnectionError(Connection conn, Exception e);

        public delegate bool _OnNewConnection(Connection conn);

        public delegate bool _OnConnected(Connection conn);

        public delegate void _OnDisconnect(Connection conn);

        public delegate void _OnNetworkLog(LogLevel level, string msg);

        /// <summary>
        /// All callbacks default to null, and each use in this class checks for null first. Setting
        /// OnNetworkLog replaces the file log entirely.
        /// </summary>
        public _OnNetworkLog OnNetworkLog = null;
        public _OnServerError OnServerError = null;
        public _OnConnectionError OnConnectionError = null;
        public _OnNewConnection OnNewConnection = null;
        public _OnConnected OnConnected = null;
        public _OnDisconnect OnDisconnect = null;

        //消息到封包类型的映射（packettype->{C#Namespace}{PacketType}）
        public delegate Type _GetPacketType(string typename);
        public _GetPacketType GetPacketType = null;

        //封包类型到消息名的映射（{C#Namespace}.{PacketType}->packettype）
        public delegate string _GetPacketTypeName(Type type);
        public _GetPacketTypeName GetPacketTypeName = null;
		
		
        //对于接收到的封包对象 先经过过滤器 如果过滤器返回为true 则表示此封包已被过滤器处理 不再分发
        // 如果为false 则交由注册的handler处理
        public delegate bool _MessageFilter(Connection conn, Object msg);
        public _MessageFilter MessageFilter = null;

        public delegate void MessageHandler<T>(Connection conn, T msg);

        /// <summary>
        /// While true, Update returns at once, but AddMessage keeps queuing, so messages accumulate
        /// until the pause is lifted.
        /// </summary>
        private bool _Pause = false; // pause for script patch
        /// <summary>
        /// Holds MessageData items in arrival order. It is wrapped by Queue.Synchronized, so
        /// Enqueue and Dequeue can come from different threads.
        /// </summary>
        private Queue _messages = null;
        /// <summary>
        /// Keyed by message Type, with one multicast MessageHandler&lt;T&gt; per key. It is not
        /// synchronized, so registration and dispatch are expected on one thread.
        /// </summary>
        private Hashtable _handlers = null;

         // log stream writer
        private StreamWriter _logWriter = null;
        // Log runs on socket threads too, so the log file is written under this lock.
        private readonly object _logLocker = new object();

        //单例
        private Manager()
        {
            this._messages = System.Collections.Queue.Synchronized(new Queue());
            this._handlers = new Hashtable();
            // Also records the instance here, so the singleton field is set even before the
            // Instance getter assigns it.
            _instance = this;
        }

        //static
        private static string[] _logLevelName = new string[]{"ERROR", "WARNING", "MESSAGE", "INFO", "DEBUG"};

        //单例static
        private static Manager _instance = null;

        public static Manager Instance
        {
            get {
                if (_instance == null) _instance = new Manager();
                return _instance; 
            }
        }

        //addserver
        public Server OpenServer(string address, int port, bool startOnOpen = true)
        {
            // With startOnOpen false, the returned Server is not listening, and the caller must
            // call Start on it.
            Server server = new Server();
            if (startOnOpen)
            {
                if (server.Start(address, port))
                {
                    return server;
                }
                else
                {
                    return null;
                }
            }

            return server;
        }


        //open connection
        //OpenConnection接口返回Connection对象 连接失败返回null
        public Connection OpenConnection(string ip, int port, int receiveTimeout = 5000, int sendTimeout = 5000)
        {
            Connection conn = new Connection();
            // Connect's outcome decides between the Connection and null. A failed Connection
            // object is not returned.
            if (conn.Connect(ip, port, receiveTimeout, sendTimeout))
                return conn;
            else
                return null;
        }

        //逻辑层手动断开连接
        public void CloseConnection(Connection conn)
        {

            conn.Disconnect(0);
        }


        //暂停消息处理 for script patch
        public void PauseNetwork(bool pause)
        {
            _Pause = pause;
        }

        #region for message/packet dispatch | 这里是针对封包的处理

        public void RegisterHandler<T>(MessageHandler<T> handler)
        {
            // Delegates are immutable, so += builds a new multicast delegate that must be stored
            // back under the same key.
            if (this._handlers.Contains(typeof(T)))
            {
                MessageHandler<T> h = (MessageHandler<T>)this._handlers[typeof(T)];
                h += handler;
                this._handlers[typeof(T)] = h;
            }
            else
            {
                this._handlers.Add(typeof(T), handler);
            }
        }

        public void UnregisterHandler<T>(MessageHandler<T> handler)
        {
            if (this._handlers.Contains(typeof(T)))
            {
                MessageHandler<T> h = (MessageHandler<T>)this._handlers[typeof(T)];
                h -= handler;
                // Removing the last handler leaves null, so the key is dropped and later messages
                // of that type are silently skipped.
                if (h == null)
                    this._handlers.Remove (typeof(T));
                else
                    this._handlers[typeof(T)] = h;
            }
        }

		//接收到的封包推入队列中 然后在manager update时处理
        public void AddMessage(Connection conn, Object msg)
        {
			//队尾入队
            MessageData data = new MessageData();
            data.connection = conn;
            data.message = msg;
            this._messages.Enqueue(data);
        }

        // max process mesasge count each frame
		// 每步处理消息数
        public void Update(int maxMessageCount=0)
        {
			//暂停时(例如脚本patch时)不处理消息
			//maxMessageCount<=0 表示不限制处理包的数量
            if (this._Pause)
            {
                return;
            }

			//从消息队列中获取封包对象 调用对应类型的消息处理
            while (this._messages.Count > 0)
            {
                // The count check and the Dequeue are separate calls on the synchronized queue. A
                // null item ends the whole Update call, not just this message.
                MessageData data = (MessageData)this._messages.Dequeue();
                if (data == null)
                    return;

                //针对接收到的消息 先过滤器处理 如果为true则表示已处理此封包 不再交给handler
                //应用:封包的异常情况判断
                if (this.MessageFilter == null || !this.MessageFilter(data.connection, data.message))
                {
                    // Lookup uses the exact runtime type. A handler registered for a base type or
                    // an interface never receives derived messages.
                    Type type = data.message.GetType();

                    Log(LogLevel.LL_INFO, "[R]<====Got Message[" + type + "]");

                    if (this._handlers.Contains(type))
                    {
                        Delegate dele = (Delegate) this._handlers[type];
                        try
                        {
                            // DynamicInvoke calls every delegate in the multicast chain. A
                            // handler's exception arrives wrapped in a TargetInvocationException,
                            // which is logged, and the loop moves on to the next message.
                            dele.DynamicInvoke(data.connection, data.message);
                        }
                        catch (Exception e)
                        {
                            Log(LogLevel.LL_WARNING, "message handler exception, message [" + data.message + "]\n" + e);
                        }
                    }
                }
				
                // Filtered and unhandled messages count toward the limit too. Example: a limit of
                // 2 with three queued leaves the third for the next Update.
                if (maxMessageCount > 0)
                 {
                        if (--maxMessageCount <= 0)
                            break;
                  }
            }
        }

		//run a message 运行消息封包 通过反射调用对应的handler
        public void RunMessage(Object msg)
        {
            // Dispatches immediately on the calling thread. It bypasses the queue, MessageFilter
            // and the pause flag.
            Type type = msg.GetType();

            if (this._handlers.Contains(type))
            {
                Delegate dele = (Delegate)this._handlers[type];
                try
                {
                    // Handlers receive a null Connection here and must tolerate it.
                    dele.DynamicInvoke(null, msg);
                }
                catch (Exception e)
                {
                    Log(LogLevel.LL_WARNING, "run message exception, message [" + msg + "]\n" + e);
                }
            }
        }

        //clear handler... for script patch
        public void ClearHandler()
        {
            // Removes every registered type at once. Queued messages stay queued, but they find no
            // handler until registrations are added again.
            this._handlers.Clear();
        }

        #endregion


        #region other interface

        //统一日志输出
        public void Log(LogLevel level, string msg)
        {
            // The callback runs without the lock. Only the file path is serialized, so the writer
            // is created once and lines do not interleave.
            if (this.OnNetworkLog != null)
            {
                this.OnNetworkLog(level, msg);
            }
            else lock (this._logLocker)
            {
                if (this._logWriter == null)
                {
                    // set log title
                    DateTime dt = DateTime.Now;
                    // Date and time fields are joined without separators or zero padding. That is
                    // why an existing file of the same name is possible and is appended to.
                    string logname = "ntlog." + dt.Year + dt.Month + dt.Day + dt.Hour + dt.Minute + dt.Second + ".log";

                    //设定日志存放目录
                    string logpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                    if (!Directory.Exists(logpath))
                    {
                        Directory.CreateDirectory(logpath);
                    }

                    FileStream filestream = null;    

                    logpath = Path.Combine(logpath, logname);
                    
                    // 如果log文件不存在则为第一次创建log文件
                    if(!File.Exists(logpath))
                    {
                        filestream = File.Create(logpath);
                    }else
                    {
                        // An existing file of the same name is appended to.
                        filestream = File.Open(logpath, FileMode.Append);
                    }
                    
                    
                    // The writer is kept for the life of the Manager, and every later call writes
                    // through it.
                    this._logWriter = new StreamWriter(filestream);
                    
                }

                // write network log to file
                _logWriter.WriteLine("[" + DateTime.Now + "][" + _logLevelName[(int)level] + "]" + msg);
                // The level's integer value indexes _logLevelName above, so it must lie in 0..4.
                // Flushing after every line keeps the file complete if the process ends abruptly.
                _logWriter.Flush();
            }
        }

        // try get ip address v4 from address
        // ==========================================================================
        public IPAddress GetIpAddressV4(string address)
        {
            // try direct parse
            IPAddress ip = null;
            // A literal that parses as an IPv6 address returns null immediately, without trying
            // DNS.
            if (IPAddress.TryParse(address, out ip))
            {
                // Only an IPv4 literal is returned, as for host names below.
                return ip.AddressFamily == AddressFamily.InterNetwork ? ip : null;
            }

            // get host by dns, select first ip with AddressFamily.InterNetwork
            try
            {
                // DNS failures are logged and swallowed. The first IPv4 entry in the returned list
                // wins.
                IPHostEntry hostEntry = Dns.GetHostEntry(address);

                IPAddress[] addressList = hostEntry.AddressList;
                for (int i = 0; i < addressList.Length; i++)
                {
                    IPAddress curAddress = addressList[i];
                    if (curAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return curAddress;
                    }
                }
            }
            catch(Exception e)
            {
                Log(LogLevel.LL_WARNING, "get ip address v4 failed of " + address + ", with exception: " + e);
            }

            // Reached when the name resolves only to non-IPv4 addresses or resolution throws.
            // Callers treat null as an invalid address.
            return null;
        }
        #endregion
    }
	#endregion
	
	#region 服务器->相当于老程序的基于Listener对象的Server类 负责侦听
    public class Server
    {
        private Socket _serverSocket = null;
        private IPEndPoint _serverEndPoint = null;
		
        public Server()
        {
        }

		#region 打印接口 for debug 未启动时返回not activate

        public override string ToString()
        {
            // Used in log lines. The endpoint is assigned before Bind, so a server whose start
            // failed still prints its intended endpoint.
            return "Server" + (this._serverEndPoint != null ? this._serverEndPoint.ToString() : "not activate");
        }
		#endregion


        public bool Start(string address, int port)
        {
            // Only IPv4 is supported, matching the InterNetwork socket created below.
            IPAddress ipAddress = Manager.Instance.GetIpAddressV4(address);
            if (ipAddress == null)
            {
                Manager.Instance.Log(LogLevel.LL_ERROR, "address " + address + " is not a vaild address");
                return false;
            }

            Manager.Instance.Log(LogLevel.LL_MESSAGE, "start server at [" + ipAddress + ":" + port + "]");
            try
            {
                this._serverEndPoint = new IPEndPoint(ipAddress, port);

                this._serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				//bind listen on endpoint server的套接字要进行bind和listen
                this._serverSocket.Bind(this._serverEndPoint);
                // Backlog of 5 pending connections. BeginAccept is then posted once, and OnAccept
                // re-posts it after each client.
                this._serverSocket.Listen(5); // if backlog too big, socket bind will failed

				//每次有客户端连接服务器时调用onaccept方法
                // accept new 
                this._serverSocket.BeginAccept(this.OnAccept, this);
            }
            catch (Exception e)
            {
                if (Manager.Instance.OnServerError != null)
                    Manager.Instance.OnServerError(this, e);
                else
                {
                    Manager.Instance.Log(LogLevel.LL_ERROR, "server start failed, server [" + this + "], exception :" + e);
                }
                // Closes any socket already created, so a failed Start leaves no bound socket
                // behind.
                this.Close();
                return false;
            }

            return true;
        }
		
		//关闭服务器套接口
        public void Close()
        {
            // After Close, the pending accept's EndAccept throws ObjectDisposedException, which
            // OnAccept logs as the server closing. The socket field is not cleared.
            if (this._serverSocket != null)
            {
                this._serverSocket.Close();
            }
        }

        private void OnAccept(IAsyncResult ar)
        {
			//接收连接后 为新的socket创建连接对象
            Socket acceptSocket = null;
            Connection conn = null;
            try
            {
                // Runs on a thread-pool thread, so OnNewConnection and Connection.Start also run
                // off the caller's thread.
                acceptSocket = this._serverSocket.EndAccept(ar);

                Manager.Instance.Log(LogLevel.LL_INFO, "accept new connection from " + acceptSocket.RemoteEndPoint + " to " + acceptSocket.LocalEndPoint);

                conn = new Connection(acceptSocket);

				//未设置OnNewConnection 或 OnNewConnection返回true 则接受并启动此连接
                if (Manager.Instance.OnNewConnection == null || Manager.Instance.OnNewConnection(conn))
                {
                     // Start is reached only when no OnNewConnection is set or when it returns
                     // true.
                     conn.Start();
                }
                else
                {
                    // A rejected client's socket is closed directly. The Connection wrapper is
                    // never started.
                    acceptSocket.Close();
                }

				//继续侦听
                // accept new
                this._serverSocket.BeginAccept(OnAccept, this);
            }
            catch (ObjectDisposedException)
            {
                // The expected end of the accept loop after Close. No further accept is posted.
                Manager.Instance.Log(LogLevel.LL_MESSAGE, "server [" + this + "] closed");
            }
            catch (Exception e)
            {
                if (Manager.Instance.OnServerError != null)
                    Manager.Instance.OnServerError(this, e);
                else
                {
                    Manager.Instance.Log(LogLevel.LL_ERROR, "server accept connection failed, server [" + this + "], exception :" + e);
                }
                // Only this client failed, so the others are still accepted.
                if (acceptSocket != null)
                {
                    try
                    {
                        // The next accept is re-posted only if EndAccept had already returned a
                        // socket. When EndAccept itself throws, acceptSocket is still null and no
                        // new accept is posted.
                        this._serverSocket.BeginAccept(OnAccept, this);
                    }
                    catch (ObjectDisposedException)
                    {
                        Manager.Instance.Log(LogLevel.LL_MESSAGE, "server [" + this + "] closed");
                    }
                }
            }
        }
    }
	#endregion
	
}
