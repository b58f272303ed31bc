/*
 * Runs a background thread that shows a Rich Presence card in a local Discord client over its
 * named pipe. Once connected, the loop sends a handshake and then SET_ACTIVITY frames, reading and
 * discarding each reply, and it resends only when the activity text changes. Start and Stop only
 * flip the volatile wanted flag that the loop polls, and Status tells the UI where the loop
 * stands. A pipe error drops the connection, and the loop retries after a pause.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Norneto
{
    // ============================================================
    // DiscordPresence — Launcher-Karte über Discord Rich Presence
    // Direkt über den lokalen IPC-Socket (\\.\pipe\discord-ipc-*),
    // JSON-Frame  [op:4byte][len:4byte][json], Befehl SET_ACTIVITY.
    // Ohne Discord einfach ruhig warten, nie stören.
    // ============================================================
    internal static class DiscordPresence
    {
        /// <summary>
        /// Written by callers and read by the background thread, hence volatile.
        /// </summary>
        static volatile bool wanted;
        static Thread thread;
        static volatile string details = "Display-Tuning & FPS-Boost";
        public static volatile string Status = "Aus";

        public static bool Configured { get { return !String.IsNullOrEmpty("") ; } }

        public static void Start()
        {
            wanted = true;
            // The thread is created only once and its loop never exits, so later calls only set
            // wanted again.
            if (thread != null) return;
            thread = new Thread(Loop) { IsBackground = true, Name = "NornetoDiscord" };
            thread.Start();
        }

        public static void Stop() { wanted = false; }

        // Detailzeile, je nachdem was gerade passiert (Optimieren, Zurückholen …)
        public static void SetDetails(string text) { if (!String.IsNullOrEmpty(text)) details = text; }

        static void Loop()
        {
            // Unix seconds taken once per thread, so the elapsed time on the card keeps counting
            // across reconnects.
            long start = (long)((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
            while (true)
            {
                // While Configured is false, the loop only updates Status and checks again every
                // two seconds.
                if (!Configured) { Status = "Nicht eingerichtet"; Thread.Sleep(2000); continue; }
                if (!wanted) { Status = "Aus"; Thread.Sleep(1000); continue; }

                NamedPipeClientStream pipe = null;
                try
                {
                    pipe = Connect();
                    // This wait can be cut short, so a Stop during the 15 seconds is noticed
                    // within about 250 ms.
                    if (pipe == null) { Status = "Discord ist nicht geöffnet"; Sleep(15000); continue; }

                    // Opcode 0 is the handshake, and opcode 1 frames carry the commands.
                    Write(pipe, 0, "{\"v\":1,\"client_id\":\"\"}");
                    Read(pipe);
                    Status = "Verbunden";

                    string last = null;
                    while (wanted && pipe.IsConnected)
                    {
                        string act = Activity(start);
                        // Activity returns a complete JSON string, so unchanged details mean no
                        // new frame is sent.
                        if (act != last)
                        {
                            Write(pipe, 1, Command("\"activity\":" + act));
                            Read(pipe);
                            last = act;
                        }
                        Sleep(4000);
                    }
                    // Reached when wanted turned false or the pipe closed. Only a live pipe gets
                    // the clearing command, and an error reading its reply is ignored.
                    if (pipe.IsConnected)
                    {
                        Write(pipe, 1, Command(null));          // Karte räumen, wenn wir zurücktreten
                        try { Read(pipe); } catch { }
                    }
                }
                catch { Status = "Getrennt – versuche neu …"; }
                finally { if (pipe != null) { try { pipe.Dispose(); } catch { } } }

                // Pause after each pass that reaches this point, whether it ended by an error or
                // by Stop.
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Waits in 250 ms steps and returns early once wanted is false, so Sleep(4000) is at most
        /// 16 steps.
        /// </summary>
        static void Sleep(int ms) { for (int w = 0; w < ms && wanted; w += 250) Thread.Sleep(250); }

        static NamedPipeClientStream Connect()
        {
            // Tries discord-ipc-0 through discord-ipc-9 with a 300 ms timeout each and returns the
            // first pipe that accepts. A full miss costs about three seconds.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    var p = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.None);
                    p.Connect(300);
                    return p;
                }
                catch { }
            }
            return null;
        }

        static string Activity(long start)
        {
            var sb = new StringBuilder();
            sb.Append("{\"details\":\"").Append(Esc(details)).Append("\"");
            sb.Append(",\"state\":\"Version ").Append(Esc("5.29")).Append("\"");
            sb.Append(",\"timestamps\":{\"start\":").Append(start).Append("}");
            sb.Append(",\"assets\":{\"large_image\":\"logo\",\"large_text\":\"Norneto\"}");
            if (!String.IsNullOrEmpty("https://get.example"))
                sb.Append(",\"buttons\":[{\"label\":\"Norneto holen\",\"url\":\"").Append(Esc("https://get.example")).Append("\"}]");
            sb.Append("}");
            return sb.ToString();
        }

        static string Command(string activityPart)
        {
            // Every command carries the own process id and a fresh random nonce.
            int pid = Process.GetCurrentProcess().Id;
            return "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + pid
                 + (activityPart != null ? "," + activityPart : "")
                 + "},\"nonce\":\"" + Guid.NewGuid().ToString("N") + "\"}";
        }

        /// <summary>
        /// Escapes quotes and backslashes and turns control characters into spaces, which keeps the
        /// value valid inside a JSON string.
        /// </summary>
        static string Esc(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append(' ');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        static void Write(Stream pipe, int op, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] frame = new byte[8 + body.Length];
            // BitConverter writes the op and the length in machine byte order ahead of the UTF-8
            // body.
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            pipe.Write(frame, 0, frame.Length);
            pipe.Flush();
        }

        // Antwort wird gelesen und nicht weiter ausgewertet
        static void Read(Stream pipe)
        {
            byte[] head = new byte[8];
            ReadExactly(pipe, head, 8);
            int len = BitConverter.ToInt32(head, 4);
            // A negative length or one above 1 MiB is treated as a broken stream instead of being
            // allocated.
            if (len < 0 || len > 1048576) throw new IOException("bad frame");
            byte[] body = new byte[len];
            ReadExactly(pipe, body, len);
        }

        static void ReadExactly(Stream s, byte[] buf, int count)
        {
            int total = 0;
            while (total < count)
            {
                // Read may return fewer bytes than asked, so this loops. A result of zero means
                // the pipe closed and raises an IOException.
                int n = s.Read(buf, total, count - total);
                if (n <= 0) throw new IOException("closed");
                total += n;
            }
        }
    }
}
