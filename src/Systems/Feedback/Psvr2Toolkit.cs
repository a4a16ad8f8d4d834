using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Plugin.Systems.UI.Patches;
using Plugin.Systems.VRCamera;
using UnityEngine;
using UnityEngine.XR;
using Vars = Plugin.Vars;


namespace Plugin.Systems.Feedback {
    /// <summary>
    /// Talks to the PSVR2 Toolkit over a local TCP connection: packets for the
    /// Sense's triggers go out through a queue, and a background thread asks
    /// the Toolkit where the player is looking.
    /// </summary>
    internal static class Psvr2Toolkit {
        public const byte Left = 0, Right = 1;

        private const int Port = 3364;
        private const ushort IpcVersion = 1;
        private const ushort CmdHandshake = 2, CmdHandshakeResult = 3;
        private const ushort CmdRequestGaze = 4, CmdGazeResult = 5;

        // How often the gaze is asked for; quicker while the streamer
        // overlay wants it.
        private static volatile int GazeEveryMs = 33;

        private static Thread Worker;
        private static NetworkStream Live;
        private static readonly object Gate = new object();
        private static readonly object WriteLock = new object();
        private static readonly Queue<byte[]> Pending = new Queue<byte[]>();
        private static volatile bool Stopping;

        public static volatile bool TriggersWanted, GazeWanted, Connected;

        // Written by the worker, read on the game thread.
        private static readonly object GazeGate = new object();
        private static long GazeAt = long.MinValue;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static Vector3 Gaze;
        private static bool LoggedGaze;

        /// <summary>
        /// Decides what is wanted of the Toolkit and starts the worker when a
        /// Sense is in hand and something wants it.
        /// </summary>
        public static void Tick() {
            bool HandHeld = XRSettings.isDeviceActive && ButtonPrompts.ControllerType() == "playstation_vr2_sense";
            TriggersWanted = HandHeld && Vars.Config.Controllers.AdaptiveTriggers;
            GazeWanted = HandHeld && (Vars.Config.MBP.ParryAim == "Eyes" || StreamerOverlay.WantsGaze);
            GazeEveryMs = StreamerOverlay.WantsGaze ? 16 : 33;
            if (TriggersWanted || GazeWanted) {
                // Only one worker is ever started. It loops until Shutdown and never needs
                // restarting.
                if (Worker == null) {
                    Worker = new Thread(Run) { IsBackground = true, Name = "VRTRAKILL PSVR2 Toolkit" };
                    Worker.Start();
                }
            }
        }

        // The read timeout keeps a silent Toolkit from stranding the thread.
        private static void Run() {
            bool Reported = false;
            byte[] GazeRequest = Packet(CmdRequestGaze);
            while (!Stopping) {
                // Nothing wants it: no connection.
                if (!TriggersWanted && !GazeWanted) {
                    Thread.Sleep(1000);
                    continue;
                }
                try {
                    using (var Client = new TcpClient()) {
                        // A short deadline keeps shutdown and the idle loop
                        // prompt.
                        Client.NoDelay = true;
                        var Connecting = Client.BeginConnect("127.0.0.1", Port, null, null);
                        if (!Connecting.AsyncWaitHandle.WaitOne(1000)) {
                            throw new IOException("no answer on port " + Port);
                        }
                        Client.EndConnect(Connecting);
                        var Stream = Client.GetStream();
                        Stream.ReadTimeout = 2000;

                        var Handshake = new byte[8];
                        BitConverter.GetBytes(IpcVersion).CopyTo(Handshake, 0);
                        // The body holds the IPC version at byte 0 and the process id at byte 4.
                        // Bytes 2 and 3 stay zero.
                        BitConverter.GetBytes((uint) Process.GetCurrentProcess().Id).CopyTo(Handshake, 4);
                        var Hello = Packet(CmdHandshake, Handshake);
                        Stream.Write(Hello, 0, Hello.Length);
                        var Result = ReadExactly(Stream, 12);
                        // The 12-byte answer holds its type at byte 0, a result byte at 8 that
                        // must be 1, and the server's IPC version at 10.
                        if (BitConverter.ToUInt16(Result, 0) != CmdHandshakeResult || Result[8] != 1) {
                            throw new IOException(string.Format(
                                "handshake refused (result {0}, server IPC version {1})",
                                Result[8], BitConverter.ToUInt16(Result, 10)));
                        }
                        // Packets queued before the connection are dropped.
                        lock (Gate) { Pending.Clear(); }
                        // Live is only published after a successful handshake, so SendNow cannot
                        // write into a half-open connection.
                        lock (WriteLock) { Live = Stream; }
                        Connected = true;
                        Reported = false;
                        Vars.Log.LogInfo(string.Format(
                            "PSVR2 Toolkit: connected (IPC version {0}); adaptive triggers {1}, eye tracking {2}.",
                            BitConverter.ToUInt16(Result, 10),
                            TriggersWanted ? "on" : "off",
                            GazeWanted ? "asked for" : "off"));

                        long AskAt = 0;
                        while (!Stopping) {
                            byte[] Next = null;
                            lock (Gate) {
                                if (Pending.Count == 0) {
                                    // A little longer when no gaze is asked
                                    // for.
                                    Monitor.Wait(Gate, GazeWanted ? GazeEveryMs : 1000);
                                }
                                if (Pending.Count > 0) {
                                    Next = Pending.Dequeue();
                                }
                            }
                            if (Next != null) {
                                lock (WriteLock) { Stream.Write(Next, 0, Next.Length); }
                                // Consecutive packets are spaced 15 ms apart, as SendNow also
                                // does.
                                Thread.Sleep(15);
                            }

                            // Gaze is asked for on the worker's own clock, so
                            // nothing on the game thread waits for it.
                            if (GazeWanted && Clock.ElapsedMilliseconds >= AskAt) {
                                // AskAt starts at 0, so the first gaze request goes out on the
                                // first pass after connecting.
                                AskAt = Clock.ElapsedMilliseconds + GazeEveryMs;
                                byte[] Header, Body;
                                // The request and its answer are one exchange under WriteLock, so
                                // SendNow waits here, up to the 2 s read timeout.
                                lock (WriteLock) {
                                    Stream.Write(GazeRequest, 0, GazeRequest.Length);
                                    Header = ReadExactly(Stream, 8);
                                    int Length = BitConverter.ToInt32(Header, 4);
                                    // The length is bounded before allocating, so a garbled header
                                    // fails the connection instead of allocating from it.
                                    if (Length < 0 || Length > 1024) {
                                        throw new IOException("unexpected answer length " + Length);
                                    }
                                    Body = ReadExactly(Stream, Length);
                                }
                                // Each eye takes 33 bytes and ReadGaze reads up to byte 32 of the
                                // second eye, so anything shorter than 66 bytes is ignored rather
                                // than read past its end.
                                if (BitConverter.ToUInt16(Header, 0) == CmdGazeResult && Body.Length >= 2 * 33) {
                                    ReadGaze(Body);
                                }
                            }
                            else if (Next == null && !TriggersWanted && !GazeWanted) {
                                // Leaving the using closes the socket once nothing wants the
                                // Toolkit.
                                break;
                            }
                        }
                    }
                }
                catch (Exception Ex) {
                    // A lost connection is logged every time. "Not found" is logged once until the
                    // next successful handshake resets Reported.
                    if (Connected) {
                        Vars.Log.LogInfo("PSVR2 Toolkit: connection lost (" + Ex.Message + ").");
                    }
                    else if (!Reported) {
                        // Said once; retried quietly afterwards.
                        Reported = true;
                        Vars.Log.LogInfo("PSVR2 Toolkit: not found (" + Ex.Message + "); trying again every few seconds.");
                    }
                }
                // Live is cleared before Connected drops, so SendNow returns false from here on.
                lock (WriteLock) { Live = null; }
                Connected = false;
                // This 5 s pause also follows a deliberate disconnect, before the idle check runs
                // again.
                if (!Stopping) { Thread.Sleep(5000); }
            }
        }

        private static byte[] ReadExactly(NetworkStream Stream, int Count) {
            var Out = new byte[Count];
            int Got = 0;
            while (Got < Count) {
                int Read = Stream.Read(Out, Got, Count - Got);
                // A read timeout surfaces as an IOException from Read. A return of 0 means the
                // peer closed.
                if (Read <= 0) {
                    throw new IOException("closed by the Toolkit");
                }
                Got += Read;
            }
            return Out;
        }
        /// <summary>
        /// Layout: a 2-byte type, 2 zero bytes, a 4-byte payload length, then the payload, in the
        /// machine's byte order. Packet(4) gives 8 bytes with length 0.
        /// </summary>
        public static byte[] Packet(ushort Type, params byte[] Data) {
            var P = new byte[8 + Data.Length];
            BitConverter.GetBytes(Type).CopyTo(P, 0);
            BitConverter.GetBytes(Data.Length).CopyTo(P, 4);
            Data.CopyTo(P, 8);
            return P;
        }

        public static void Send(byte[] P) {
            lock (Gate) {
                Pending.Enqueue(P);
                Monitor.Pulse(Gate);
            }
        }

        /// <summary>
        /// Writes packets to the live connection at once, on the calling
        /// thread rather than through the queue. False when there is no
        /// connection to write to or a write fails.
        /// </summary>
        public static bool SendNow(params byte[][] Packets) {
            lock (WriteLock) {
                if (Live == null) {
                    return false;
                }
                try {
                    foreach (var P in Packets) {
                        Live.Write(P, 0, P.Length);
                        Live.Flush();
                        Thread.Sleep(15);
                    }
                    return true;
                }
                catch (Exception) {
                    return false;
                }
            }
        }

        /// <summary>
        /// The last gaze direction from the Toolkit - false when none has
        /// arrived or the last one is older than MaxAge seconds.
        /// </summary>
        public static bool TryGetGaze(float MaxAge, out Vector3 Direction) {
            lock (GazeGate) {
                Direction = Gaze;
                // The MinValue check comes first, so the subtraction never runs against the
                // sentinel. With a 10 MHz Stopwatch.Frequency, a MaxAge of 0.1 allows 1,000,000
                // ticks.
                return GazeAt != long.MinValue &&
                       Clock.ElapsedTicks - GazeAt < MaxAge * Stopwatch.Frequency;
            }
        }

        /// <summary>
        /// Mean of both eyes as one direction, from whichever of them the
        /// Toolkit reports.
        /// </summary>
        private static void ReadGaze(byte[] D) {
            var Average = Vector3.zero;
            int Count = 0;
            for (int Eye = 0; Eye < 2; Eye++) {
                // Eye 0 starts at byte 0 and eye 1 at byte 33. A zero at byte 13 skips that eye.
                int At = Eye * 33;
                if (D[At + 13] == 0) {
                    continue;
                }
                if (D[At + 31] == 0 || D[At + 32] == 0) {
                    var Direction = new Vector3(
                        -BitConverter.ToSingle(D, At + 14),
                        BitConverter.ToSingle(D, At + 18),
                        BitConverter.ToSingle(D, At + 22));
                    // This drops vectors shorter than about 0.71 or pointing backwards, so a zero
                    // vector is never normalised into the mean.
                    if (Direction.sqrMagnitude >= 0.5f && Direction.z > 0f) {
                        Average += Direction.normalized;
                        Count++;
                    }
                }
            }
            if (Count == 0) {
                return;
            }
            // The mean of unit vectors is shorter than 1 when they differ. Two vectors 90° apart
            // average to about 0.71, which is scaled back to length 1 here. Asin in the log needs
            // that unit length.
            var Mean = (Average / Count).normalized;
            lock (GazeGate) {
                Gaze = Mean;
                GazeAt = Clock.ElapsedTicks;
            }
            if (!LoggedGaze) {
                LoggedGaze = true;
                Vars.Log.LogInfo(string.Format(
                    "Eye tracking: gaze received from the PSVR2 Toolkit ({0:0}° right, {1:0}° up of the headset's forward).",
                    Mathf.Atan2(Mean.x, Mean.z) * Mathf.Rad2Deg,
                    Mathf.Asin(Mean.y) * Mathf.Rad2Deg));
            }
        }

        /// <summary>Stops the worker.</summary>
        public static void Shutdown() {
            Stopping = true;
            lock (Gate) { Monitor.Pulse(Gate); }
        }
    }
}
