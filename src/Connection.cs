/*
 * Frames protobuf messages over a TCP socket and passes received ones to Manager.Instance. Each
 * frame is a 2-byte length header in the machine's byte order, followed by a body made of one
 * name-length byte, the UTF-8 type name and the serialized message; the header counts only the
 * body. Connect begins an asynchronous connect whose callback calls Start, which begins a loop
 * that alternates between OnReceiveHeader and OnReceiveBody over one shared buffer. Sending holds
 * one frame in flight at a time, and later messages wait in a queue that OnSendMessage drains as
 * each frame completes. Failures go to Manager.Instance.OnConnectionError when it is set and are
 * logged otherwise.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace dorvaVik.Network
{
    public class Connection
    {
        /// <summary>
        /// Byte count of the length prefix, which both paths write and read as a UInt16, so the
        /// name byte is placed at this offset.
        /// </summary>
        internal static int PacketHeaderSize = 2;
        /// <summary>
        /// Size of the receive buffer and the limit on a frame body; the send buffer is this plus
        /// the header.
        /// </summary>
        internal static int PacketBodySize = 65536;

        /// <summary>
        /// Result of the latest body BeginReceive, kept so the issuing callback can wait on its
        /// handle.
        /// </summary>
        private IAsyncResult receiveResult;

        /// <summary>
        /// Shows both endpoints only while the socket is connected and otherwise falls back to the
        /// bare word, so it can be used in log lines at any stage.
        /// </summary>
        public override string ToString()
        {
            if (this.socket != null && this.socket.Connected)
                return "Connection " + this.socket.LocalEndPoint.ToString() + " to " + this.socket.RemoteEndPoint.ToString();
            else
                return "Connection";
        }

        private Socket socket = null;
        /// <summary>
        /// Holds one piece of a frame at a time: the header lands at offset 0 and is then
        /// overwritten by the body. Null means no receive loop has been started on the current
        /// socket.
        /// </summary>
        private byte[] receiveBuffer = null;
        /// <summary>
        /// Allocated on first send and reused for every frame; a frame stays here until
        /// OnSendMessage has seen all its bytes sent.
        /// </summary>
        private byte[] sendBuffer = null;
        /// <summary>
        /// Messages passed to Send while a frame is still in flight; created in Send and drained
        /// one per completed frame.
        /// </summary>
        private Queue sendQueue = null;

        /// <summary>
        /// Receive progress: total is the size of the piece being read (header or body) and left is
        /// what has not arrived yet, so the next read starts at offset total minus left.
        /// </summary>
        private int leftReceivingBytes = 0;
        private int totalReceivingBytes = 0;
        /// <summary>
        /// Send progress of the current frame; a nonzero left count marks a frame in flight, which
        /// makes Send queue instead of send.
        /// </summary>
        private int leftSendingBytes = 0;
        private int totalSendingBytes = 0;

        /// <summary>
        /// Guards the send counters and queue across Send and OnSendMessage.
        /// </summary>
        readonly object locker = new object();
        readonly object receiveLocker = new object();

        public Connection()
        {

        }

        /// <summary>
        /// Wraps an already connected socket; Start must still be called before anything is
        /// received.
        /// </summary>
        public Connection(Socket incomingSocket)
        {
            this.socket = incomingSocket;
        }

        /// <summary>
        /// With a connected socket, stops receiving and closes with the given timeout in seconds so
        /// queued outgoing data can still be sent; otherwise only closes. The socket field is kept,
        /// so later calls see a closed socket.
        /// </summary>
        public void Disconnect(int timeout)
        {
            Manager.Instance.Log(LogLevel.LL_DEBUG, "Disconnect");
            if (this.socket != null && this.socket.Connected)
            {
                this.socket.Shutdown(SocketShutdown.Receive);
                this.socket.Close(timeout);
            }
            else
            {
                if (this.socket != null)
                    this.socket.Close();
            }
        }

        /// <summary>
        /// Returns true at once when already connected, and false when the address gives no IPv4
        /// address or the socket cannot be created or the connect cannot begin. Otherwise it
        /// returns true once the connect has only been issued, and the outcome arrives in
        /// OnConnected, which replaces the timeouts given here.
        /// </summary>
        public bool Connect(string address, int port, int receiveTimeout, int sendTimeout)
        {
            if (this.socket != null)
            {
                Manager.Instance.Log(LogLevel.LL_ERROR, "socket not null ");
                if (this.socket.Connected)
                {
                    Manager.Instance.Log(LogLevel.LL_ERROR, "socket is connected ");
                }
            }

            if (this.socket != null && this.socket.Connected)
                return true;

            // A null result is treated as an address that cannot be used.
            IPAddress remoteAddress = Manager.Instance.GetIpAddressV4(address);

            if (remoteAddress == null)
            {
                Manager.Instance.Log(LogLevel.LL_ERROR, "address " + address + " is not a vaild address");
                return false;
            }
            // IPv4.    
            Manager.Instance.Log(LogLevel.LL_MESSAGE, "connect to " + remoteAddress + ":" + port);
            try
            {
                var remoteEndPoint = new IPEndPoint(remoteAddress, port);
                // An old, unconnected socket is closed before it is replaced.
                if (this.socket != null)
                    this.socket.Close();
                // A new socket has no receive loop yet, so Start begins one.
                this.receiveBuffer = null;
                this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.ReceiveTimeout = receiveTimeout;
                socket.SendTimeout = sendTimeout;
                
                socket.BeginConnect(remoteEndPoint, OnConnected, this);

            }
            catch (Exception e)
            {
                // The callback is used when one is registered and the exception is logged
                // otherwise; the same pattern repeats through this class.
                if (Manager.Instance.OnConnectionError != null)
                    Manager.Instance.OnConnectionError(this, e);
                else
                    Manager.Instance.Log(LogLevel.LL_WARNING, "connection connect exception: " + e);
                return false;
            }

            return true;

        }

        /// <summary>
        /// Returns false without a connected socket and true when a loop already runs, which a
        /// non-null receive buffer marks. It also returns true when BeginReceive throws, after that
        /// error has been reported.
        /// </summary>
        public bool Start()
        {
            if (this.socket == null || !this.socket.Connected)
                return false;
            if (receiveBuffer != null)
                return true;

            receiveBuffer = new Byte[PacketBodySize];

            try
            {
                // The first read asks for only the 2 header bytes, placed at offset 0.
                leftReceivingBytes = totalReceivingBytes = PacketHeaderSize;
                this.socket.BeginReceive(receiveBuffer, 0, leftReceivingBytes, SocketFlags.None, OnReceiveHeader, this);
                Manager.Instance.Log(LogLevel.LL_DEBUG, "connection need read header size " + leftReceivingBytes);
            }
            catch (Exception e)
            {
                if (Manager.Instance.OnConnectionError != null)
                    Manager.Instance.OnConnectionError(this, e);
                else
                    Manager.Instance.Log(LogLevel.LL_WARNING, "connection [" + this + "] start receive header exception: " + e);
            }

            return true;
        }

        /// <summary>
        /// Always returns true, since the message is either sent now or queued. Checking
        /// leftSendingBytes under the lock keeps this in step with OnSendMessage, which clears it
        /// and sends the next queued message under the same lock.
        /// </summary>
        public bool Send(object message)
        {
            lock (locker)
            {
                Manager.Instance.Log(LogLevel.LL_INFO, "[S]====>Send Message[" + message + "]");
                if (sendQueue == null)
                {
                    sendQueue = new Queue();
                }

                Manager.Instance.Log(LogLevel.LL_DEBUG, "connection Send leftSendingBytes " + leftSendingBytes + " lingerstate " + socket.LingerState.Enabled + " " + socket.LingerState.LingerTime);

                if (leftSendingBytes > 0)
                {
                    sendQueue.Enqueue(message);
                }
                else
                {
                    _Send(message);
                }

                return true;
            }
        }

        /// <summary>
        /// Builds a frame in sendBuffer and starts sending it. Example: a type name of 4 ASCII
        /// characters and a 10-byte serialized message give bodySize 1 + 4 + 10 = 15, which is
        /// written as the 2-byte header, so 17 bytes go out. Nothing is sent when no type-name
        /// callback is registered.
        /// </summary>
        private void _Send(object message)
        {
            // Keeps a frame that is still being sent from being overwritten.
            if (leftSendingBytes > 0)
                return;
            if (sendBuffer == null)
            {
                sendBuffer = new Byte[PacketBodySize + PacketHeaderSize];
            }
            if (Manager.Instance.GetPacketTypeName != null)
            {
                var name = Manager.Instance.GetPacketTypeName(message.GetType());
                byte nameLen = (byte)name.Length;
                sendBuffer[PacketHeaderSize] = nameLen;
                Encoding.UTF8.GetBytes(name, 0, nameLen, sendBuffer, PacketHeaderSize + 1);

                UInt16 bodySize = 0;
                // The stream is a window over sendBuffer just after the name, so the serializer
                // writes straight into the frame and its Position is the payload length.
                using (var ms = new System.IO.MemoryStream(sendBuffer, PacketHeaderSize + 1 + nameLen, PacketBodySize - 1 - nameLen))
                {
                    ProtoBuf.Serializer.Serialize(ms, message);
                    bodySize = (UInt16)(1 + nameLen + ms.Position);
                }
                // BitConverter uses the machine's byte order, and the receiver decodes with
                // ToUInt16, so both ends must share it.
                byte[] hbuf = BitConverter.GetBytes(bodySize);
                hbuf.CopyTo(sendBuffer, 0);

                try
                {
                    // Set before BeginSend so that Send sees the frame as in flight and queues
                    // behind it.
                    totalSendingBytes = leftSendingBytes = PacketHeaderSize + bodySize;
                    Manager.Instance.Log(LogLevel.LL_DEBUG, "connection _Send need send size " + leftSendingBytes + " name " + name);
                    IAsyncResult ret = this.socket.BeginSend(sendBuffer, 0, leftSendingBytes, SocketFlags.None, out SocketError errorCode, OnSendMessage, this);
                    if (errorCode != SocketError.Success)
                    {
                        Manager.Instance.Log(LogLevel.LL_ERROR, "Failed to _Send Callback OnSendMessage server." + errorCode);
                    }
                    // Blocks the caller for up to 5000 ms while the send completes, and only logs
                    // when that time runs out.
                    if (!ret.AsyncWaitHandle.WaitOne(5000, true))
                    {
                        Manager.Instance.Log(LogLevel.LL_ERROR, "Failed to _Send Callback OnSendMessage server.");
                    }
                }
                catch (Exception e)
                {
                    // The frame was not sent, so later messages must not wait for it.
                    leftSendingBytes = 0;
                    if (Manager.Instance.OnConnectionError != null)
                        Manager.Instance.OnConnectionError(this, e);
                    else
                        Manager.Instance.Log(LogLevel.LL_WARNING, "connection _Send [" + this + "] start send message exception: " + e);
                }
            }
            else
            {
                Manager.Instance.Log(LogLevel.LL_WARNING, "connection _Send none ~~");
            }
        }

        /// <summary>
        /// Completes the connect, then sets fixed timeouts of 3000 ms for sends and 5000 ms for
        /// receives in place of those given to Connect. It starts the receive loop before the
        /// OnConnected handler runs.
        /// </summary>
        private void OnConnected(IAsyncResult ar)
        {
            try
            {
                socket.EndConnect(ar);

                socket.SendTimeout = 3000;
                socket.ReceiveTimeout = 5000;

                Start();

                if (Manager.Instance.OnConnected != null)
                {
                    Manager.Instance.OnConnected(this);
                }
                else
                {
                    Manager.Instance.Log(LogLevel.LL_INFO, "connection connect from " + socket.LocalEndPoint + " to " + socket.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException)
            {
                // A disposed socket means the connection was closed before the connect finished,
                // so this is logged rather than reported as an error.
                Manager.Instance.Log(LogLevel.LL_MESSAGE, "connection closed");
            }
            catch (Exception e)
            {
                if (Manager.Instance.OnConnectionError != null)
                    Manager.Instance.OnConnectionError(this, e);
                else
                    Manager.Instance.Log(LogLevel.LL_WARNING, "connection [" + this + "] connect exception: " + e);
            }
        }

        /// <summary>
        /// Completes a header read. A partial read resumes at the next offset, and once both bytes
        /// are in they give the body size, which is then read into the same buffer from offset 0.
        /// </summary>
        private void OnReceiveHeader(IAsyncResult ar)
        {
            try
            {
                int n = socket.EndReceive(ar);
                // Zero bytes from EndReceive means the peer closed the connection, and the loop
                // ends without another read.
                if (n < 1)
                {
                    if (Manager.Instance.OnDisconnect != null)
                        Manager.Instance.OnDisconnect(this);
                    else
                        Manager.Instance.Log(LogLevel.LL_MESSAGE, "connection [" + this + "] disconnect from " + socket.RemoteEndPoint);
                    return;
                }

                leftReceivingBytes -= n;
                Manager.Instance.Log(LogLevel.LL_DEBUG, "connection OnReceiveHeader read header size " + n + " lefeRecvingBytes " + leftReceivingBytes);
                if (leftReceivingBytes > 0)
                {
                    socket.BeginReceive(receiveBuffer, totalReceivingBytes - leftReceivingBytes, leftReceivingBytes, SocketFlags.None, OnReceiveHeader, this);
                    Manager.Instance.Log(LogLevel.LL_DEBUG, "connection OnReceiveHeader need read header size " + leftReceivingBytes);
                    return;
                }
                // Each read asks for at most the bytes left, and any overshoot is reported as an
                // error with a null exception.
                if (leftReceivingBytes < 0)
                {
                    Manager.Instance.Log(LogLevel.LL_ERROR, "connection OnReceiveHeader read left header byte more then need " + leftReceivingBytes);
                    if (Manager.Instance.OnConnectionError != null)
                        Manager.Instance.OnConnectionError(this, null);
                    return;
                }
                // Example: bytes 0x0F and 0x00 decode to 15 on a little-endian machine.
                UInt16 size = BitConverter.ToUInt16(receiveBuffer, 0);

                if (size >= PacketBodySize)
                {
                    Manager.Instance.Log(LogLevel.LL_ERROR, "OnReceive Too Big receiveBuffer size :" + size + ", but PacketBodySize :" + PacketBodySize);
                    if (Manager.Instance.OnConnectionError != null)
                        Manager.Instance.OnConnectionError(this, null);
                    else
                        Manager.Instance.Log(LogLevel.LL_WARNING, "connection [" + this + "] read packet body size " + size);
                    Disconnect(0);
                    return;
                }

                // A size of 0 asks for zero bytes; that read returns 0, which OnReceiveBody
                // handles as a disconnect.
                leftReceivingBytes = totalReceivingBytes = size;
                // These inner handlers cover only the start of the body read; failures of the
                // header read itself reach the outer handlers.
                try
                {
                    Manager.Instance.Log(LogLevel.LL_DEBUG, "connection OnReceiveHeader call OnReceiveBody  need read body size " + leftReceivingBytes + " buffsize " + receiveBuffer.Length);
                    receiveResult = this.socket.BeginReceive(receiveBuffer, 0, leftReceivingBytes, SocketFlags.None, OnReceiveBody, this);
                    // Waits up to 5000 ms on this callback's thread for the body read and logs
                    // when that time runs out; OnReceiveBody runs either way.
                    if (!receiveResult.AsyncWaitHandle.WaitOne(5000, true))
                    {
                        Manager.Instance.Log(LogLevel.LL_ERROR, "Failed to OnReceiveHeader Callback OnReceiveBody server.");
                    }
                }
                catch (ArgumentNullException)
                {
                    Manager.Instance.Log(LogLevel.LL_WARNING, "BeginReceive OnReceiveBody buff null");
                }
                catch (SocketException e)
                {
                    if (Manager.Instance.OnConnectionError != null)
                        Manager.Instance.OnConnectionError(this, e);
                    else
                        Manager.Instance.Log(LogLevel.LL_WARNING, "socket error");
                }
                catch (ObjectDisposedException)
                {
                    Manager.Instance.Log(LogLevel.LL_WARNING, "socket close");
                }
                catch (ArgumentOutOfRangeException)
                {
                    Manager.Instance.Log(LogLevel.LL_WARNING, "size out buff");
                }
            }
            catch (ObjectDisposedException)
            {
                Manager.Instance.Log(LogLevel.LL_MESSAGE, "connection closed");
            }
            catch (Exception e)
            {
                if (Manager.Instance.OnConnectionError != null)
                    Manager.Instance.OnConnectionError(this, e);
                else
                    Manager.Instance.Log(LogLevel.LL_WARNING, "connection [" + this + "] end receive header exception: " + e);
            }
        }

        /// <summary>
        /// Completes a body read. Once all bytes are in, it decodes the name and message and hands
        /// the message to Manager.Instance.AddMessage, then restarts the loop with a header read.
        /// </summary>
        private void OnReceiveBody(IAsyncResult ar)
        {
            try
            {
                int n = socket.EndReceive(ar);
                // As with the header, zero bytes means the peer closed the connection.
                if (n < 1)
                {
                    if (Manager.Instance.OnDisconnect != null)
                        Manager.Instance.OnDisconnect(this);
                    else
                        Manager.Instance.Log(LogLevel.LL_MESSAGE, "connection OnReceiveBody [" + this + "] disconnect from " + socket.RemoteEndPoint);
                    return;
                }
                Manager.Instance.Log(LogLevel.LL_DEBUG, "connection OnReceiveBody read body size " + n);
                leftReceivingBytes -= n;
                if (leftReceivingBytes > 0)
                {
                    Manager.Instance.Log(LogLevel.LL_DEBUG, "connection OnReceiveBody need read body size " + leftReceivingBytes);
                    // Continues at totalReceivingBytes - leftReceivingBytes. For example, a 16-byte
                    // body after 10 bytes resumes at offset 6.
                    receiveResult = this.socket.BeginReceive(receiveBuffer, totalReceivingBytes - leftReceivingBytes, leftReceivingBytes, SocketFlags.None, OnReceiveBody, this);
                    if (!receiveResult.AsyncWaitHandle.WaitOne(5000, true))
                    {
                        Manager.Instance.Log(LogLevel.LL_ERROR, "Failed to OnReceiveBody Callback OnReceiveBody server.");
                    }
                    return;
                }
                if (leftReceivingBytes < 0)
                {
                    Manager.Instance.Log(LogLevel.LL_ERROR, "connection OnReceiveBody  read left body byte more then need " + leftReceivingBytes);

                    if (Manager.Instance.OnConnectionError != null)
                        Manager.Instance.OnConnectionError(this, null);
                    return;
                }
                // Stays "none" for the log line when no type lookup is registered; the body is
                // then skipped, but the loop still goes on.
                string name = "none";


                if (Manager.Instance.GetPacketType != null)
                {

                    // The body layout matches _Send: the name length at offset 0, the name from
                    // offset 1, and the payload after it.
                    byte nameLen = receiveBuffer[0];
                    name = Encoding.UTF8.GetString(receiveBuffer, 1, nameLen);

                    Type type = Manager.Instance.GetPacketType(name);
                    // An unknown name drops only this message, and the stream stays in step
                    // because the whole body has already been read.
                    if (type == null)
                    {
                        Manager.Instance.Log(LogLevel.LL_ERROR, "can not find packet type for " + name + " len: " + nameLen );
                    }
                    else
                    {
                        object message = null;
                        // Example: a 15-byte body with a 4-byte name gives a payload window that
                        // starts at offset 5 and holds 15 - 4 - 1 = 10 bytes.
                        using (var ms = new System.IO.MemoryStream(receiveBuffer, 1 + nameLen, totalReceivingBytes - nameLen-1))
                        {
                            message = ProtoBuf.Serializer.NonGeneric.Deserialize(type, ms);
                        }
                        Manager.Instance.AddMessage(this, message);
                    }
                }

                // Resets to a 2-byte header read at offset 0 to begin the next frame.
                leftReceivingBytes = totalReceivingBytes = Connection.PacketHeaderSize;
                this.socket.BeginReceive(receiveBuffer, 0, leftReceivingBytes, SocketFlags.None, OnReceiveHeader, this);
                Manager.Instance.Log(LogLevel.LL_DEBUG, "connection OnReceiveBody need read header size " + leftReceivingBytes + " name " + name);
            }
            catch (ObjectDisposedException)
            {
                Manager.Instance.Log(LogLevel.LL_MESSAGE, "connection OnReceiveBody closed");
            }
            catch (Exception e)
            {
                if (Manager.Instance.OnConnectionError != null)
                    Manager.Instance.OnConnectionError(this, e);
                else
                    Manager.Instance.Log(LogLevel.LL_WARNING, "connection OnReceiveBody [" + this + "] end receive body exception: " + e);
            }
        }

        /// <summary>
        /// Completes a send under the same lock as Send. A partial send resumes from offset total
        /// minus left, and a finished frame clears the counters and starts the next queued message,
        /// so queued messages go out in the order they were queued.
        /// </summary>
        private void OnSendMessage(IAsyncResult ar)
        {
            lock (locker)
            {
                try
                {
                    int n = socket.EndSend(ar);
                    if (n < 0)
                    {
                        Manager.Instance.Log(LogLevel.LL_MESSAGE, "connection [" + this + "] disconnect from " + socket.RemoteEndPoint);
                        if (Manager.Instance.OnDisconnect != null)
                        {
                            Manager.Instance.OnDisconnect(this);
                        }
                        return;
                    }
                    leftSendingBytes -= n;
                    Manager.Instance.Log(LogLevel.LL_DEBUG, "connection OnSendMessage send size " + n + " left sending " + leftSendingBytes);
                    if (leftSendingBytes == 0)
                    {
                        // With left at zero, Send starts new frames directly again.
                        totalSendingBytes = 0;
                        // Send creates the queue before any frame goes out, so it is set by the
                        // time this runs.
                        if (sendQueue.Count > 0)
                        {
                            _Send(sendQueue.Dequeue());
                        }
                    }
                    else if (leftSendingBytes > 0)
                    {
                        // Example: a 17-byte frame with 12 bytes sent continues from offset 12
                        // with the last 5 bytes.
                        socket.BeginSend(sendBuffer, totalSendingBytes - leftSendingBytes, leftSendingBytes, SocketFlags.None, OnSendMessage, this);
                        Manager.Instance.Log(LogLevel.LL_DEBUG, "connection need send size " + (totalSendingBytes - leftSendingBytes));
                    }
                    else
                    {
                        Manager.Instance.Log(LogLevel.LL_ERROR, "connection [" + this + "] send byte more then left bytes " + leftSendingBytes + ", send bytes " + n);
                        return;
                    }
                }
                catch (ObjectDisposedException)
                {
                    Manager.Instance.Log(LogLevel.LL_MESSAGE, "connection closed");
                }
                catch (System.Exception e)
                {
                    if (Manager.Instance.OnConnectionError != null)
                        Manager.Instance.OnConnectionError(this, e);
                    else
                        Manager.Instance.Log(LogLevel.LL_WARNING, "connection [" + this + "] end send message exceptione " + e);
                }
            }
        }
    }
}
