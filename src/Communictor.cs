/*
 * Talks to a networked device over a single TCP connection, using ZMTP-style framing written by
 * hand and protobuf-net messages. Open runs the greeting handshake. Each request method serializes
 * a Request, usually wrapping an Xl5ActivationMessage whose XL5Dashboard carries an action code,
 * into the shared mSendRequestStream. SendZmqFrame sends it as a two-frame message, and the method
 * then blocks in ReadZmqFrame, which waits for data through WaitForBytes polling. The exchange is
 * strictly one reply per request, and leftover bytes are an error. Any failure closes the socket
 * and rethrows, so the caller has to Open again before the next request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ProtoBuf;

namespace XL5Dash
{
    /// <summary>
    /// Holds at most one connection at a time in mSocket; every request method needs a successful
    /// Open first and throws "Connection not opened" otherwise.
    /// </summary>
    public class Communictor
    {
        /// <summary>
        /// Scratch buffer reused by every request method, each of which rewinds and truncates it
        /// first; because of this, calls on one instance must not run concurrently.
        /// </summary>
        MemoryStream mSendRequestStream = new MemoryStream();

        /// <summary>
        /// Upper bound, exclusive, on any single frame length or byte wait; the TCP receive buffer
        /// is sized to the same value in Open.
        /// </summary>
        private const int ReceiveBufferSize = 200000;

        /// <summary>
        /// Overall limit in seconds for one WaitForBytes call, counted from its first poll, even
        /// while data is still trickling in.
        /// </summary>
        private const double ReceivingTimeout = 4;
        /// <summary>
        /// Idle limit in seconds: WaitForBytes fails if the available byte count has not changed
        /// for this long.
        /// </summary>
        private const double NotReceivingTimeout = 2;

        private TcpClient mSocket;

        /// <summary>
        /// Reflects only whether a socket object is held; a peer that has gone away still reads as
        /// open until some call fails and closes it.
        /// </summary>
        public bool IsOpen { get { return mSocket != null; } }

        /// <summary>
        /// Connects, sends the greeting, checks the device's greeting and consumes its identity
        /// frame; on any exception the socket is closed and the exception rethrown, so IsOpen is
        /// false afterwards.
        /// </summary>
        public void Open(IPAddress ipAddress)
        {
            try
            {
                // Dropping any earlier connection first means reopening never leaks or reuses an
                // old socket.
                Close();

                mSocket = new TcpClient();
                mSocket.NoDelay = true;
                mSocket.ReceiveBufferSize = ReceiveBufferSize;
                // These millisecond timeouts bound blocking reads and writes on the stream;
                // waiting for whole frames is handled separately by WaitForBytes.
                mSocket.ReceiveTimeout = 1000;
                mSocket.SendTimeout = 1000;

                // Connects asynchronously to the fixed port 5556 so the loop below can give up
                // after 2 seconds, polling every 10 ms.
                var result = mSocket.BeginConnect(ipAddress, 5556, null, null);
                var start = DateTime.Now;
                while (!result.IsCompleted)
                {
                    if (DateTime.Now > start.AddSeconds(2))
                    {
                        mSocket.Close();
                        throw new Exception("Failed to Connect");
                    }
                    Thread.Sleep(10);
                }

                var stream = mSocket.GetStream();

                // send ZMTP signature
                stream.WriteByte(0xFF);
                // Signature is 0xFF, eight zero bytes, then 0x7F: ten bytes in all, the same
                // layout checked in the reply.
                for (var ii = 0; ii < 8; ++ii) stream.WriteByte(0x00);
                stream.WriteByte(0x7F);

                // send ZMTP revision
                stream.WriteByte(0x01);

                // send socket type and identity
                stream.WriteByte(0x03); // socket type
                stream.WriteByte(0x00); // identity is not required
                // With the previous byte this forms an empty final frame: flags 0, length 0.
                stream.WriteByte(0x00);

                stream.Flush();

                // wait for ZMTP signature header
                WaitForBytes(1, "No response from device");
                // The one-byte wait above separates "nothing came back" from a short greeting; the
                // 12 bytes are the 10-byte signature plus one revision byte and one socket-type
                // byte.
                WaitForBytes(12, "No greeting response from device");
                var receiveBuffer = new byte[12];
                stream.Read(receiveBuffer, 0, receiveBuffer.Length);
                // Only the signature ends and the last two bytes are checked: byte 10 must be 0x03
                // and byte 11 must be 0x04, which is REP in ZMTP 2.0, matching the 0x03 (REQ) sent
                // above.
                if (receiveBuffer[0] != 0xFF ||
                    receiveBuffer[9] != 0x7F ||
                    receiveBuffer[10] != 0x03 ||
                    receiveBuffer[11] != 0x04)
                {
                    throw new Exception("Unexpected response from device");
                }

                // Reads the device's identity frame that follows its greeting, so the first
                // request starts on a clean stream; ReadZmqFrame also fails if any further bytes
                // are pending.
                ReadZmqFrame();
            }
            catch
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Safe to call repeatedly: it returns at once when no socket is held, and errors from
        /// closing are swallowed so that mSocket is always cleared.
        /// </summary>
        public void Close()
        {
            if (mSocket == null)
            {
                return;
            }

            try
            {
                mSocket.Close();
            }
            catch
            {
            }

            mSocket = null;
        }

        /// <summary>
        /// Sends a caller-built Request and decodes the reply's ProtoBuffer as an
        /// Xl5ActivationMessage; unlike the other request methods, it does not wrap anything
        /// itself.
        /// </summary>
        public Xl5ActivationMessage Send(Request request)
        {
            try
            {
                if (mSocket == null)
                {
                    throw new Exception("Connection not opened");
                }

                // send and flush request
                mSendRequestStream.Position = 0;
                // Truncation is needed as well as the rewind; otherwise a shorter message would
                // leave the tail of a longer earlier one inside Length.
                mSendRequestStream.SetLength(0);
                Serializer.Serialize(mSendRequestStream, request);
                // GetBuffer exposes the internal array, which can be longer than the data, so the
                // real Length is passed explicitly and no copy is made.
                SendZmqFrame(mSendRequestStream.GetBuffer(), 0, (int)mSendRequestStream.Length);

                // wait for response
                var frameBuffers = ReadZmqFrame();

                // The body is taken from frame 1; frame 0 is skipped, and a third frame, if
                // present, is ignored.
                if (frameBuffers.Count != 2 && frameBuffers.Count != 3)
                {
                    throw new Exception("Unexpected ZMQ frame count: " + frameBuffers.Count);
                }

                var response = new Xl5ActivationMessage();

                // The reply is an outer Response, as in GetXl5Dashboard; a device error comes back as
                // a dashboard with code "FALSE" and the device's message.
                var actResponse = Serializer.Deserialize<Response>(new MemoryStream(frameBuffers[1]));
                // Only ErrorCode 1 is treated as failure; any other value falls through to
                // decoding ProtoBuffer.
                if (actResponse.ErrorCode == 1)
                {
                    response.DashData = new XL5Dashboard();
                    response.DashData.SuccessOrFailureCode = "FALSE";
                    response.DashData.SuccessOrFailureMessage = actResponse.ErrorString;
                    return response;
                }

                // Replaces the empty message created above with the decoded one.
                response = Serializer.Deserialize<Xl5ActivationMessage>(new MemoryStream(actResponse.ProtoBuffer));
                return response;
            }
            catch
            {
                Close();
                throw;
            }
        }


        /// <summary>
        /// Queries the dashboard by sending a dashboard with no action code set; the six action
        /// methods below each set one. A device error comes back as a dashboard with code "FALSE"
        /// instead of an exception.
        /// </summary>
        public XL5Dashboard GetXl5Dashboard()
        {
            try
            {
                if (mSocket == null)
                {
                    throw new Exception("Connection not opened");
                }

                // send and flush request
                this.mSendRequestStream.Position = 0;
                // The stream is used twice per request: first for the inner message, then, after a
                // second reset, for the outer Request.
                this.mSendRequestStream.SetLength(0);
                var request = new Request(RequestIds.SyncResponse);

                var xl5Activation = new Xl5ActivationMessage();
                // Left empty, so the request carries no action code.
                var synchThis = new XL5Dashboard();
                xl5Activation.DashData = synchThis;

                //serialize the inner part (Xl5ActivationMessage
                Serializer.Serialize(this.mSendRequestStream, xl5Activation);

                //and put it into the outer protobuf
                request.ProtoBuffer = this.mSendRequestStream.ToArray();

                // now serialize the whole thing in a single memory stream
                this.mSendRequestStream.Position = 0;
                // ToArray above has already copied the inner bytes, so resetting the shared stream
                // here cannot corrupt request.ProtoBuffer.
                this.mSendRequestStream.SetLength(0);
                Serializer.Serialize(this.mSendRequestStream, request);
                SendZmqFrame(mSendRequestStream.GetBuffer(), 0, (int)mSendRequestStream.Length);

                //get the response
                var frameBuffers = ReadZmqFrame();
                // Same frame-count rule as Send: frame 1 holds the serialized Response.
                if (frameBuffers.Count != 2 && frameBuffers.Count != 3)
                {
                    throw new Exception("Unexpected ZMQ frame count: " + frameBuffers.Count);
                }

                var actResponse = Serializer.Deserialize<Response>(new MemoryStream(frameBuffers[1]));

                //actResponse is general Protobuf response; if errors just output that way
                if (actResponse.ErrorCode == 1)
                {
                    //declare default and fill message from failure string
                    var retForFailure = new XL5Dashboard();
                    retForFailure.SuccessOrFailureCode = "FALSE";
                    retForFailure.SuccessOrFailureMessage = actResponse.ErrorString;
                    return retForFailure;
                }

                //otherwise deserialize the XL5Activation portion of the response
                var response = Serializer.Deserialize<Xl5ActivationMessage>(new MemoryStream(actResponse.ProtoBuffer));
                // Only the dashboard part of the decoded reply is returned.
                return response.DashData;
            }
            catch
            {
                Close();
                throw;
            }
        }


        /// <summary>
        /// Same two-layer request as GetXl5Dashboard, but with ActionCode.ManualSync; the reply is
        /// consumed and not examined, so a device-side error does not surface here.
        /// </summary>
        public void DoManualSync()
        {
            try
            {
                if (mSocket == null)
                {
                    throw new Exception("Connection not opened");
                }

                // send and flush request
                this.mSendRequestStream.Position = 0;
                this.mSendRequestStream.SetLength(0);
                var request = new Request(RequestIds.SyncResponse);

                var xl5Activation = new Xl5ActivationMessage();
                var synchThis = new XL5Dashboard();
                synchThis.ACode = XL5Dashboard.ActionCode.ManualSync;
                xl5Activation.DashData = synchThis;

                //serialize the inner part (Xl5ActivationMessage
                Serializer.Serialize(this.mSendRequestStream, xl5Activation);

                //and put it into the outer protobuf
                request.ProtoBuffer = this.mSendRequestStream.ToArray();

                // now serialize the whole thing in a single memory stream
                this.mSendRequestStream.Position = 0;
                this.mSendRequestStream.SetLength(0);
                Serializer.Serialize(this.mSendRequestStream, request);
                SendZmqFrame(mSendRequestStream.GetBuffer(), 0, (int)mSendRequestStream.Length);
                // The device's reply is read, so the next request on this connection gets its own.
                ReadZmqFrame();
            }
            catch
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Sends ActionCode.SetSerialNum with the given string as SerialNum; the value is not
        /// checked before sending, and the reply is read but not examined.
        /// </summary>
        public void SetSerialNumber(string newSerialNum)
        {
            try
            {
                if (mSocket == null)
                {
                    throw new Exception("Connection not opened");
                }

                // send and flush request
                this.mSendRequestStream.Position = 0;
                this.mSendRequestStream.SetLength(0);
                var request = new Request(RequestIds.SyncResponse);

                var xl5Activation = new Xl5ActivationMessage();
                var synchThis = new XL5Dashboard();
                synchThis.ACode = XL5Dashboard.ActionCode.SetSerialNum;
                synchThis.SerialNum = newSerialNum;
                xl5Activation.DashData = synchThis;

                //serialize the inner part (Xl5ActivationMessage
                Serializer.Serialize(this.mSendRequestStream, xl5Activation);

                //and put it into the outer protobuf
                request.ProtoBuffer = this.mSendRequestStream.ToArray();

                // now serialize the whole thing in a single memory stream
                this.mSendRequestStream.Position = 0;
                this.mSendRequestStream.SetLength(0);
                Serializer.Serialize(this.mSendRequestStream, request);
                SendZmqFrame(mSendRequestStream.GetBuffer(), 0, (int)mSendRequestStream.Length);
                // The reply is discarded, including any error the device reports; only transport
                // failures throw.
                ReadZmqFrame();
            }
            catch
            {
                Close();
                throw;
            }
        }



        /// <summary>
        /// Sends ActionCode.FactoryReset in the same way; the reply is only consumed.
        /// </summary>
        public void DoFactoryReset()
        {
            try
            {
                if (mSocket == null)
                {
                    throw new Exception("Connection not opened");
                }

                // send and flush request
                this.mSendRequestStream.Position = 0;
                this.mSendRequestStream.SetLength(0);
                var request = new Request(RequestIds.SyncResponse);

                var xl5Activation = new Xl5ActivationMessage();
                var synchThis = new XL5Dashboard();
                synchThis.ACode = XL5Dashboard.ActionCode.FactoryReset;
                xl5Activation.DashData = synchThis;

                //serialize the inner part (Xl5ActivationMessage
                Serializer.Serialize(this.mSendRequestStream, xl5Activation);

                //and put it into the outer protobuf
                request.ProtoBuffer = this.mSendRequestStream.ToArray();

                // now serialize the whole thing in a single memory stream
                this.mSendRequestStream.Position = 0;
                this.mSendRequestStream.SetLength(0);
                Serializer.Serialize(this.mSendRequestStream, request);
                SendZmqFrame(mSendRequestStream.GetBuffer(), 0, (int)mSendRequestStream.Length);
                ReadZmqFrame();
            }
            catch
            {
                Close();
                throw;
            }
        }


        /// <summary>
        /// Sends ActionCode.FactoryEnable; the reply is consumed without being checked.
        /// </summary>
        public void SetDeviceReadyForCustomerShip()
        {
            try
            {
                if (mSocket == null)
                {
                    throw new Exception("Connection not opened");
                }

                // send and flush request
                this.mSendRequestStream.Position = 0;
                this.mSendRequestStream.SetLength(0);
                var request = new Request(RequestIds.SyncResponse);

                var xl5Activation = new Xl5ActivationMessage();
                var synchThis = new XL5Dashboard();
                synchThis.ACode = XL5Dashboard.ActionCode.FactoryEnable;
                xl5Activation.DashData = synchThis;

                //serialize the inner part (Xl5ActivationMessage
                Serializer.Serialize(this.mSendRequestStream, xl5Activation);

                //and put it into the outer protobuf
                request.ProtoBuffer = this.mSendRequestStream.ToArray();

                // now serialize the whole thing in a single memory stream
                this.mSendRequestStream.Position = 0;
                this.mSendRequestStream.SetLength(0);
                Serializer.Serialize(this.mSendRequestStream, request);
                SendZmqFrame(mSendRequestStream.GetBuffer(), 0, (int)mSendRequestStream.Length);
                ReadZmqFrame();
            }
            catch
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Writes one message as two frames: an empty frame flagged "more", then the body as the
        /// final frame. This matches replies in which Send skips frame 0 and reads frame 1.
        /// </summary>
        private void SendZmqFrame(byte[] buffer, int index, int length)
        {
            // serialize frame
            var stream = mSocket.GetStream();
            stream.WriteByte(0x01); // more frames follow
            stream.WriteByte(0x00); // length 0

            // Short form is flags 0x00 and one length byte, so 255 is sent as 00 FF; one byte more
            // needs the long form.
            if (length <= 255)
            {
                stream.WriteByte(0x00);
                stream.WriteByte((byte)(length));
            }
            else
            {
                // Long form is flags 0x02 with an 8-byte length; for example, 300 becomes 02 00 00
                // 00 00 00 00 01 2C.
                stream.WriteByte(0x02);
                // The length is big-endian, as ReadZmqFrame reads it: four zero bytes, then the int.
                for (var ii = 0; ii < 4; ++ii) stream.WriteByte(0x00);
                stream.WriteByte((byte)(length >> 24));
                stream.WriteByte((byte)(length >> 16));
                stream.WriteByte((byte)(length >> 8));
                stream.WriteByte((byte)(length));
            }

            stream.Write(buffer, index, length);
            stream.Flush();
        }

        /// <summary>
        /// Reads frames until one arrives without the 0x01 "more" flag and returns their bodies in
        /// order; each body must be fully available before it is read.
        /// </summary>
        private List<byte[]> ReadZmqFrame()
        {
            var stream = mSocket.GetStream();
            var buffers = new List<byte[]>();
            // Starting with the "more" bit set makes the loop read at least one frame.
            var flags = 0x01;
            while ((flags & 0x01) != 0)
            {
                // Two bytes cover the flags plus the one length byte of a short frame; a long
                // frame waits for its remaining length bytes below.
                WaitForBytes(2, "ReadZmqFrame header");

                // receive frame
                flags = stream.ReadByte();

                long length = 0;
                // Flag bit 0x02 selects the 8-byte length; otherwise one byte gives 0 to 255.
                if ((flags & 0x02) == 0)
                {
                    length = stream.ReadByte();
                }
                else
                {
                    WaitForBytes(8, "ReadZmqFrame length");
                    for (var ii = 0; ii < 8; ii++)
                    {
                        // Big-endian accumulation: bytes 00 00 00 00 00 00 01 2C give 1×256 + 44 =
                        // 300.
                        length = 256 * length + stream.ReadByte();
                    }
                }

                // Rejects lengths that wrapped negative and any length of ReceiveBufferSize or
                // more before allocating.
                if (length < 0 || length >= ReceiveBufferSize)
                {
                    throw new Exception("ZMQ frame is too large to be received");
                }

                // A zero length returns from WaitForBytes at once and yields an empty buffer
                // without reading.
                WaitForBytes((int)length, "ReadZmqFrame body");
                var frameBuffer = new byte[length];
                if (length != 0)
                {
                    stream.Read(frameBuffer, 0, (int)length);
                }
                buffers.Add(frameBuffer);
            }

            // Requests and replies must stay in lock-step, so pending bytes after the last frame
            // are treated as an error rather than kept for the next call.
            if (mSocket.Available != 0)
            {
                throw new Exception("Unexpected extra data at end of frame");
            }

            return buffers;
        }

        /// <summary>
        /// Polls the socket's Available count every 10 ms until at least numBytes are buffered,
        /// throwing with errorMessage appended on either timeout. Data that trickles in still fails
        /// after 4 s in total; silence fails after just over 2 s.
        /// </summary>
        private void WaitForBytes(int numBytes, string errorMessage)
        {
            // Refuses waits the receive buffer could never satisfy, with the same bound
            // ReadZmqFrame applies to frame lengths.
            if (numBytes >= ReceiveBufferSize)
            {
                throw new Exception("WaitForBytes: Frame size exceeds read buffer size, " + errorMessage);
            }

            // Fast path: no timing starts if the bytes are already there.
            var availableBytes = mSocket.Available;
            if (availableBytes >= numBytes)
            {
                return;
            }

            var startTime = DateTime.Now;
            var lastReceivingTime = startTime;

            for (; ; )
            {
                var currAvailableBytes = mSocket.Available;
                if (currAvailableBytes >= numBytes)
                {
                    break;
                }

                var now = DateTime.Now;
                // Any change in the count, not just growth, resets the idle clock.
                if (currAvailableBytes != availableBytes)
                {
                    availableBytes = currAvailableBytes;
                    lastReceivingTime = now;
                }

                // Checked before the idle limit, so once 4 s have passed the total-timeout message
                // wins, even if data has also stalled.
                if ((now - startTime).TotalSeconds > ReceivingTimeout)
                {
                    throw new Exception("Timeout receiving data, " + errorMessage);
                }
                if ((now - lastReceivingTime).TotalSeconds > NotReceivingTimeout)
                {
                    throw new Exception("Timeout not receiving data, " + errorMessage);
                }

                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Sends ActionCode.DiagnosticSync; as with the other actions, the reply is consumed but
        /// not examined.
        /// </summary>
        public void DoDiagnosticSync()
        {
            try
            {
                if (mSocket == null)
                {
                    throw new Exception("Connection not opened");
                }

                // send and flush request
                this.mSendRequestStream.Position = 0;
                this.mSendRequestStream.SetLength(0);
                var request = new Request(RequestIds.SyncResponse);

                var xl5Activation = new Xl5ActivationMessage();
                var synchThis = new XL5Dashboard();
                synchThis.ACode = XL5Dashboard.ActionCode.DiagnosticSync;
                xl5Activation.DashData = synchThis;

                //serialize the inner part (Xl5ActivationMessage
                Serializer.Serialize(this.mSendRequestStream, xl5Activation);

                //and put it into the outer protobuf
                request.ProtoBuffer = this.mSendRequestStream.ToArray();

                // now serialize the whole thing in a single memory stream
                this.mSendRequestStream.Position = 0;
                this.mSendRequestStream.SetLength(0);
                Serializer.Serialize(this.mSendRequestStream, request);
                SendZmqFrame(mSendRequestStream.GetBuffer(), 0, (int)mSendRequestStream.Length);
                ReadZmqFrame();
            }
            catch
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Sends ActionCode.ResetDevice, a different code from the FactoryReset that DoFactoryReset
        /// sends; the reply is only read off the connection.
        /// </summary>
        internal void GoNuclear()
        {
            try
            {
                if (mSocket == null)
                {
                    throw new Exception("Connection not opened");
                }

                // send and flush request
                this.mSendRequestStream.Position = 0;
                this.mSendRequestStream.SetLength(0);
                var request = new Request(RequestIds.SyncResponse);

                var xl5Activation = new Xl5ActivationMessage();
                var synchThis = new XL5Dashboard();
                synchThis.ACode = XL5Dashboard.ActionCode.ResetDevice;
                xl5Activation.DashData = synchThis;

                //serialize the inner part (Xl5ActivationMessage
                Serializer.Serialize(this.mSendRequestStream, xl5Activation);

                //and put it into the outer protobuf
                request.ProtoBuffer = this.mSendRequestStream.ToArray();

                // now serialize the whole thing in a single memory stream
                this.mSendRequestStream.Position = 0;
                this.mSendRequestStream.SetLength(0);
                Serializer.Serialize(this.mSendRequestStream, request);
                SendZmqFrame(mSendRequestStream.GetBuffer(), 0, (int)mSendRequestStream.Length);
                ReadZmqFrame();
            }
            catch
            {
                Close();
                throw;
            }
        }
    }
}
