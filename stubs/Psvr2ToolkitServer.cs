// Stand-in for the PSVR2 Toolkit: its local TCP server in front of the headset's eye tracker and the
// Sense controllers' adaptive triggers. Packets: a 2-byte type, 2 zero bytes, a 4-byte payload length,
// then the payload, in the machine's byte order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace StandIn
{
    /// <summary>
    /// Listens on 127.0.0.1 only. Answers the handshake (type 2) with its result (type 3: result byte,
    /// a zero, the IPC version) and gaze requests (type 4) with both eyes' gaze (type 5); keeps every
    /// other packet in Received. Knobs: RefuseHandshake, IpcVersion, SetGaze. Counters: Handshakes,
    /// Clients (open connections).
    /// </summary>
    public static class Psvr2Server
    {
        public const int DefaultPort = 3364;
        public const ushort Handshake = 2, HandshakeResult = 3, RequestGaze = 4, GazeResult = 5;
        /// <summary>Each eye's record: origin valid + 3 floats, direction valid + 3 floats, pupil valid + float, blink valid + blink.</summary>
        public const int EyeBytes = 33;

        public static volatile bool RefuseHandshake;
        public static ushort IpcVersion = 1;
        public static int Port { get; private set; }
        public static int Handshakes => Volatile.Read(ref HandshakeCount);
        public static int Clients { get { lock (Open) return Open.Count; } }

        private static TcpListener Listener;
        private static Thread Acceptor;
        private static volatile bool Running;
        private static int HandshakeCount;
        private static readonly List<TcpClient> Open = new();
        private static readonly List<(ushort Type, byte[] Payload)> Kept = new();
        private static readonly object GazeGate = new();
        private static readonly (Vector3 Direction, bool Valid, bool Closed)[] Eyes = new (Vector3, bool, bool)[2];

        /// <summary>Every packet received other than handshakes and gaze requests, in order (a copy).</summary>
        public static IReadOnlyList<(ushort Type, byte[] Payload)> Received { get { lock (Kept) return Kept.ToArray(); } }
        public static void ClearReceived() { lock (Kept) Kept.Clear(); }

        /// <summary>
        /// Sets one eye (0 left, 1 right). Direction is in the engine's frame (x right, y up, z forward),
        /// as the client reads it back; the wire carries x negated, as the Toolkit's right-handed frame
        /// has it. Invalid eyes send a zero valid flag; a closed eye sends a valid blink.
        /// </summary>
        public static void SetGaze(int Eye, Vector3 Direction, bool Valid = true, bool Closed = false)
        {
            lock (GazeGate) Eyes[Eye] = (Direction, Valid, Closed);
        }

        /// <summary>Starts listening (port 0 picks a free one; Port tells which) and clears what was received.</summary>
        public static void Start(int Port = DefaultPort)
        {
            Stop();
            ClearReceived();
            HandshakeCount = 0;
            Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start();
            Psvr2Server.Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Running = true;
            Acceptor = new Thread(Accept) { IsBackground = true, Name = "PSVR2 Toolkit stand-in" };
            Acceptor.Start();
        }

        /// <summary>Stops listening and closes every connection; the threads end with them.</summary>
        public static void Stop()
        {
            if (!Running) return;
            Running = false;
            Listener.Stop();
            lock (Open) { foreach (var C in Open) C.Close(); Open.Clear(); }
            Acceptor.Join(2000);
        }

        private static void Accept()
        {
            while (Running)
            {
                TcpClient C;
                // Stop() closes the listener, which ends a waiting accept with an exception.
                try { C = Listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                lock (Open)
                {
                    if (!Running) { C.Close(); return; }
                    Open.Add(C);
                }
                new Thread(() => Serve(C)) { IsBackground = true, Name = "PSVR2 Toolkit stand-in client" }.Start();
            }
        }

        private static void Serve(TcpClient C)
        {
            try
            {
                var S = C.GetStream();
                while (Running)
                {
                    var Header = Read(S, 8);
                    var Length = BitConverter.ToInt32(Header, 4);
                    if (Length < 0 || Length > 1 << 20) break;
                    var Type = BitConverter.ToUInt16(Header, 0);
                    var Payload = Read(S, Length);
                    if (Type == Handshake)
                    {
                        Interlocked.Increment(ref HandshakeCount);
                        var Answer = new byte[4];
                        Answer[0] = (byte)(RefuseHandshake ? 0 : 1);
                        BitConverter.GetBytes(IpcVersion).CopyTo(Answer, 2);
                        Write(S, HandshakeResult, Answer);
                    }
                    else if (Type == RequestGaze)
                    {
                        Write(S, GazeResult, GazeBody());
                    }
                    else lock (Kept) Kept.Add((Type, Payload));
                }
            }
            // A closed or broken connection ends this client.
            catch (Exception) { }
            lock (Open) Open.Remove(C);
            C.Close();
        }

        private static byte[] GazeBody()
        {
            var D = new byte[2 * EyeBytes];
            lock (GazeGate)
                for (var Eye = 0; Eye < 2; Eye++)
                {
                    var At = Eye * EyeBytes;
                    var (Dir, Valid, Closed) = Eyes[Eye];
                    D[At + 13] = (byte)(Valid ? 1 : 0);
                    BitConverter.GetBytes(-Dir.x).CopyTo(D, At + 14);
                    BitConverter.GetBytes(Dir.y).CopyTo(D, At + 18);
                    BitConverter.GetBytes(Dir.z).CopyTo(D, At + 22);
                    D[At + 31] = 1;
                    D[At + 32] = (byte)(Closed ? 1 : 0);
                }
            return D;
        }

        private static void Write(NetworkStream S, ushort Type, byte[] Payload)
        {
            var P = new byte[8 + Payload.Length];
            BitConverter.GetBytes(Type).CopyTo(P, 0);
            BitConverter.GetBytes(Payload.Length).CopyTo(P, 4);
            Payload.CopyTo(P, 8);
            S.Write(P, 0, P.Length);
        }

        private static byte[] Read(NetworkStream S, int Count)
        {
            var Out = new byte[Count];
            for (int Got = 0, N; Got < Count; Got += N)
                if ((N = S.Read(Out, Got, Count - Got)) <= 0) throw new EndOfStreamException();
            return Out;
        }
    }
}
